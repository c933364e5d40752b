using System.Globalization;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Api.Util.Measure;

/// <summary>
/// Frames of a camera looking at its closed shutter (dark) or at the white target (white), read
/// from a raw file or held in memory. A reference taken here has no file until the workspace
/// writes it.
/// </summary>
public abstract partial class SpectralReference : IRawFile
{
    /// <summary>
    /// The names are the folder names of the workspace's references; the upper-case names are
    /// other spellings of the same types.
    /// </summary>
    public enum ReferenceType
    {
        Dark,
        DARK = Dark,
        White,
        WHITE = White,
        DarkAfter,
        DarkWr,
        WhiteIntensity,
        WhiteDynCal
    }

    protected SpectralReference(RawFile rawFile)
    {
        RawFile = rawFile;
        TimeStamp = rawFile.Exists ? System.IO.File.GetLastWriteTime(rawFile.File) : DateTimeOffset.Now;
    }

    protected SpectralReference(List<RawFrame> frames, RtReferenceTarget? referenceTarget = null) : this(InMemory(frames, referenceTarget))
    {
    }

    private static CachedRawFile InMemory(List<RawFrame> frames, RtReferenceTarget? referenceTarget)
    {
        if (frames.Count == 0)
        {
            throw new CodedException("A reference needs at least one frame");
        }

        var header = new RawHeader(null, new FrameCount(frames.Count), frames[0].Rows, frames[0].Columns, frames[0].DataType,
            null, frames[0].BandNames) { ReferenceTarget = referenceTarget };
        return new CachedRawFile(frames, header);
    }

    public abstract ReferenceType Type();

    /// <summary>
    /// The workspace sets the written file here.
    /// </summary>
    public RawFile RawFile { get; set; }

    /// <summary>
    /// Null while the reference is only in memory.
    /// </summary>
    public string? File => RawFile.File;

    public string? HeaderFile => File == null ? null : RawHeader.FindHeaderFileByRaw(File);

    public string? ThumbnailPngFile => File == null ? null : Path.ChangeExtension(File, ".png");

    public DateTimeOffset TimeStamp { get; set; }

    public SpectralReferenceQuality? Quality { get; protected set; }

    public void AssessQuality(MaxSignal maxSignal) => Quality = new SpectralReferenceQuality(ReadFrames(), maxSignal);

    public ZalneTiaHeader? ZalneTiaHeader { get; set; }

    public RawHeader ReadHeader() => RawFile.ReadHeader();

    public List<RawFrame> ReadFrames() => RawFile.ReadFrames();

    public List<RawFrame> Frames => ReadFrames();

    public IEnumerable<List<RawFrame>> ReadFramesIterator(int chunks = 1, int[] bands = null, long frameOffset = 0) =>
        RawFile.ReadFramesIterator(chunks, bands, frameOffset);

    /// <summary>
    /// One frame at a time, read from the file when there is one, so that a large reference need
    /// not be in memory at once.
    /// </summary>
    public IEnumerable<RawFrame> ReadSingleFrameIterator(int[]? bands)
    {
        if (!Exists())
        {
            return ReadFrames();
        }

        return RawFile.ReadFramesIterator(1, bands, 0, false).SelectMany(chunk => chunk);
    }

    public RtReferenceTarget? ReferenceTarget => ReadHeader().ReferenceTarget;

    public string? Description => ReadHeader().Description;

    public bool Exists() => File != null && System.IO.File.Exists(File);

    /// <summary>
    /// A reference held only in memory keeps its frames, since they cannot be read again.
    /// </summary>
    public void CleanUp()
    {
        if (File != null)
        {
            RawFile.CleanUp();
        }
    }

    public AverageFrame Average() => new(ReadFrames());

    /// <summary>
    /// One matrix per frame, bands in rows and pixels in columns.
    /// </summary>
    public FloatMatrix[] GetMatrix()
    {
        return ReadFrames().Select(frame =>
        {
            var matrix = new FloatMatrix(frame.Rows.Value, frame.Columns.Value);
            RawHelper.Copy(frame, matrix);
            return matrix;
        }).ToArray();
    }

    public AverageFloatMatrix GetAverageMatrix() => AverageFloatMatrix.CreateCheckArray(GetMatrix(), null, Type().ToString());

    public IntegrationTime? IntegrationTime() => ReadHeader().GetDescriptionData()?.IntegrationTime;

    /// <summary>
    /// The camera temperature the description was written with, 0 when it gives none.
    /// </summary>
    public float Temperature()
    {
        foreach (var line in (Description ?? "").Split('\n'))
        {
            var split = line.IndexOf('=');
            if (split > 0 && line[..split].Trim() == "Temperature" &&
                float.TryParse(line[(split + 1)..], NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }
        }

        return 0;
    }

    public string CreateDescription(ICamera camera) => RawFileWriter.CreateDefaultDescription((Camera)camera, null);

    /// <summary>
    /// A reference of another camera size cannot calibrate this camera's frames.
    /// </summary>
    public void CheckDimensionsOrThrow(ICamera camera)
    {
        RawHeader header = ReadHeader();
        if (header.BandCount.Value != camera.ImageHeight || header.LineWidth.Value != camera.ImageWidth)
        {
            throw new CodedException(CodedMessage.ParameterError,
                $"The {Type()} reference has {header.BandCount.Value} bands and {header.LineWidth.Value} pixels, " +
                $"camera {camera.CameraId} has {camera.ImageHeight} bands and {camera.ImageWidth} pixels");
        }
    }

    public override string ToString() => $"{Type()} reference {File ?? "(in memory)"}";

    public static DarkReference LoadDark(ReferenceType referenceType, RawFile rawFile, MaxSignal maxSignal, MeasurementSettings measurementSettings)
    {
        var darkReference = new DarkReference(rawFile, referenceType);
        darkReference.AssessQuality(maxSignal);
        return darkReference;
    }

    /// <summary>
    /// For cameras without a shutter: one frame of zeros, so calibration subtracts nothing.
    /// </summary>
    public static DarkReference GetZeroDarkFrame(ReferenceType referenceType, ICamera camera)
    {
        return new DarkReference([CreateFrame(camera, 0)], referenceType);
    }

    /// <summary>
    /// For cameras without a white target: one frame at the max signal, so calibration only
    /// scales by it.
    /// </summary>
    public static WhiteReference GetMaxSignalWhiteReference(ICamera camera)
    {
        return new WhiteReference([CreateFrame(camera, camera.MaxSignal)]);
    }

    private static RawFrame CreateFrame(ICamera camera, float value)
    {
        var frame = FloatFrame.CreateWithValue(camera.ImageHeight, camera.ImageWidth, value);
        frame.BandNames = BandNames.FromCamera(camera);
        return frame;
    }

    public partial class DarkReference : SpectralReference
    {
        private readonly ReferenceType _type;

        public DarkReference(RawFile rawFile, ReferenceType type = ReferenceType.Dark) : base(rawFile)
        {
            _type = type;
        }

        public DarkReference(List<RawFrame> frames, ReferenceType type = ReferenceType.Dark) : base(frames)
        {
            _type = type;
        }

        public override ReferenceType Type() => _type;
    }

    public class WhiteReference : SpectralReference
    {
        public WhiteReference(RawFile rawFile) : base(rawFile)
        {
        }

        public WhiteReference(RawFile rawFile, MaxSignal maxSignal, MeasurementSettings measurementSettings) : base(rawFile)
        {
            AssessQuality(maxSignal);
        }

        public WhiteReference(List<RawFrame> frames, RtReferenceTarget? referenceTarget = null) : base(frames, referenceTarget)
        {
        }

        public override ReferenceType Type() => ReferenceType.White;
    }

    /// <summary>
    /// The white reference less its dark reference (and divided by the reflectance target): the
    /// light the target gives, from which a white reference is made again for a later dark.
    /// </summary>
    public class WhiteIntensityReference : SpectralReference
    {
        public WhiteIntensityReference(RawFile rawFile, MaxSignal maxSignal, MeasurementSettings measurementSettings) : base(rawFile)
        {
            AssessQuality(maxSignal);
        }

        public WhiteIntensityReference(List<RawFrame> frames) : base(frames)
        {
        }

        public override ReferenceType Type() => ReferenceType.WhiteIntensity;
    }

    /// <summary>
    /// The white frames a dynamic calibration keeps updating from stable lines of the running
    /// prediction.
    /// </summary>
    public class WhiteDynCalReference : WhiteReference
    {
        public WhiteDynCalReference(List<RawFrame> frames, MaxSignal maxSignal, MeasurementSettings measurementSettings) : base(frames)
        {
            AssessQuality(maxSignal);
        }

        public override ReferenceType Type() => ReferenceType.WhiteDynCal;
    }
}
