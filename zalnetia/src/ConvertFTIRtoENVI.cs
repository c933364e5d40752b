/*
 * Wraps a native converter object through P/Invoke, holding its pointer in a HandleRef. Each
 * public method passes that handle and its arguments to a native entry point and returns the
 * native bool result. Disposal, explicit or by finalizer, deletes the native object only when this
 * wrapper owns it.
 */
using System;
using System.Runtime.InteropServices;

namespace zalnetia {

public class ConvertFTIRtoENVI : IDisposable {
  private HandleRef swigCPtr;
  protected bool swigCMemOwn;

  internal ConvertFTIRtoENVI(IntPtr cPtr, bool cMemoryOwn) {
    swigCMemOwn = cMemoryOwn;
    swigCPtr = new HandleRef(this, cPtr);
  }

  internal static HandleRef getCPtr(ConvertFTIRtoENVI obj) {
    // A null wrapper maps to a zero handle, so native calls receive a null pointer instead of
    // throwing here.
    return (obj == null) ? new HandleRef(null, IntPtr.Zero) : obj.swigCPtr;
  }

  ~ConvertFTIRtoENVI() {
    Dispose(false);
  }

  public void Dispose() {
    Dispose(true);
    GC.SuppressFinalize(this);
  }

  protected virtual void Dispose(bool disposing) {
    lock(this) {
      // Clearing the ownership flag before deleting, under the lock, keeps a second Dispose or a
      // later finalizer from deleting twice.
      if (swigCPtr.Handle != IntPtr.Zero) {
        if (swigCMemOwn) {
          swigCMemOwn = false;
          ZalneTiaCSharpWrapperPINVOKE.delete_ConvertFTIRtoENVI(swigCPtr);
        }
        swigCPtr = new HandleRef(null, IntPtr.Zero);
      }
    }
  }

  /// <summary>
  /// Passing true makes this wrapper own the newly created native object.
  /// </summary>
  public ConvertFTIRtoENVI() : this(ZalneTiaCSharpWrapperPINVOKE.new_ConvertFTIRtoENVI(), true) {
  }

  public bool setReflectanceConverter(FTIRReflectanceConverter a_reflectanceConverter) {
    return ZalneTiaCSharpWrapperPINVOKE.ConvertFTIRtoENVI_setReflectanceConverter(swigCPtr, FTIRReflectanceConverter.getCPtr(a_reflectanceConverter));
  }

  public bool open(string a_fileName) {
    return ZalneTiaCSharpWrapperPINVOKE.ConvertFTIRtoENVI_open(swigCPtr, a_fileName);
  }

  public bool addInputFile(string a_fileName, uint a_skipFrames, uint a_numberOfFrames) {
    return ZalneTiaCSharpWrapperPINVOKE.ConvertFTIRtoENVI_addInputFile__SWIG_0(swigCPtr, a_fileName, a_skipFrames, a_numberOfFrames);
  }

  /// <summary>
  /// Each overload calls its own native entry point, differing only in which frame arguments are
  /// passed.
  /// </summary>
  public bool addInputFile(string a_fileName, uint a_skipFrames) {
    return ZalneTiaCSharpWrapperPINVOKE.ConvertFTIRtoENVI_addInputFile__SWIG_1(swigCPtr, a_fileName, a_skipFrames);
  }

  public bool addInputFile(string a_fileName) {
    return ZalneTiaCSharpWrapperPINVOKE.ConvertFTIRtoENVI_addInputFile__SWIG_2(swigCPtr, a_fileName);
  }

  public bool close() {
    return ZalneTiaCSharpWrapperPINVOKE.ConvertFTIRtoENVI_close(swigCPtr);
  }

}

}
