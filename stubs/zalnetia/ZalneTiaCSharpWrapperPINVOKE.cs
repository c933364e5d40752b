// Stands in for the zalnetia wrapper's entry points into the ZalneTia native library (ZalneTiaCSharpWrapper)
// and for the wrapper classes that are plain front ends to it (FTIR to ENVI conversion, reference
// averaging and reflectance conversion, profile writing): the native library is not on these
// machines, so every entry point fails as a P/Invoke into a missing library does.
using System.Runtime.InteropServices;

namespace zalnetia;

internal static class ZalneTiaCSharpWrapperPINVOKE
{
    internal static DllNotFoundException LibraryMissing() =>
        new("The ZalneTia native library (ZalneTiaCSharpWrapper) is not on this machine");

    public static IntPtr new_ConvertFTIRtoENVI() => throw LibraryMissing();

    public static void delete_ConvertFTIRtoENVI(HandleRef self) => throw LibraryMissing();

    public static bool ConvertFTIRtoENVI_setReflectanceConverter(HandleRef self, HandleRef reflectanceConverter) => throw LibraryMissing();

    public static bool ConvertFTIRtoENVI_open(HandleRef self, string fileName) => throw LibraryMissing();

    public static bool ConvertFTIRtoENVI_addInputFile__SWIG_0(HandleRef self, string fileName, uint skipFrames, uint numberOfFrames) => throw LibraryMissing();

    public static bool ConvertFTIRtoENVI_addInputFile__SWIG_1(HandleRef self, string fileName, uint skipFrames) => throw LibraryMissing();

    public static bool ConvertFTIRtoENVI_addInputFile__SWIG_2(HandleRef self, string fileName) => throw LibraryMissing();

    public static bool ConvertFTIRtoENVI_close(HandleRef self) => throw LibraryMissing();
}

public class FTIRReflectanceConverter : NativeObject
{
    public FTIRReflectanceConverter() => throw ZalneTiaCSharpWrapperPINVOKE.LibraryMissing();

    internal static HandleRef getCPtr(FTIRReflectanceConverter? converter) => throw ZalneTiaCSharpWrapperPINVOKE.LibraryMissing();

    public bool setHighReflectivityMeasurement(ConstBufferDouble measurement) => throw ZalneTiaCSharpWrapperPINVOKE.LibraryMissing();

    public bool setLowReflectivityMeasurement(ConstBufferDouble measurement) => throw ZalneTiaCSharpWrapperPINVOKE.LibraryMissing();
}

public class AverageFTIRtoMatrix : NativeObject
{
    public AverageFTIRtoMatrix() => throw ZalneTiaCSharpWrapperPINVOKE.LibraryMissing();

    public bool addFile(string fileName) => throw ZalneTiaCSharpWrapperPINVOKE.LibraryMissing();

    public bool calculateAverage() => throw ZalneTiaCSharpWrapperPINVOKE.LibraryMissing();

    public void clear() => throw ZalneTiaCSharpWrapperPINVOKE.LibraryMissing();

    public ConstBufferDouble getAverageMatrix() => throw ZalneTiaCSharpWrapperPINVOKE.LibraryMissing();
}

public class ProfileWriter : NativeObject
{
    public ProfileWriter() => throw ZalneTiaCSharpWrapperPINVOKE.LibraryMissing();

    public bool open(string fileName) => throw ZalneTiaCSharpWrapperPINVOKE.LibraryMissing();

    public bool addUniformProfileLine(UniformProfileLine line) => throw ZalneTiaCSharpWrapperPINVOKE.LibraryMissing();

    public bool close() => throw ZalneTiaCSharpWrapperPINVOKE.LibraryMissing();
}
