/*
 * Holds a cube as a list of per-line frames, each indexed by band row and pixel column, together
 * with cube-wide dimensions, band names and the RGB band choice. A subclass constructor calls
 * CreateFrames once its own fields are set, and that call fills FrameList through the abstract
 * CreateFrame. Bulk fills (Value, Random, SetDefaultSpectrum) and element access all work on
 * FrameList, and GetMaxSignal caches a value computed from it.
 */
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Api.Util.Raw.FrameCubes;

public abstract class FrameCube<T>
    where T : Frame
{
    private MaxSignal? _maxSignal;

    protected FrameCube(
        BandCount bands,
        LineWidth width,
        FrameCount lines,
        DataSize dataSize,
        BandNames? bandNames = null)
    {
        BandCount = bands;
        Width = width;
        Lines = lines;
        DataSize = dataSize;
        // Without given names, names are generated from the band count.
        BandNames = bandNames ?? BandNames.FromIndex(bands.Value!);
        RgbBands = RgbBands.FromDefault(bands, bandNames);
    }

    protected abstract T CreateFrame(BandCount bands, LineWidth width, BandNames bandNames);

    /// <summary>
    /// Adds one frame per line. The base constructor does not call it, so any subclass fields that
    /// CreateFrame reads are already set.
    /// </summary>
    protected void CreateFrames()
    {
        for (var i = 0; i < Lines.Value; i++)
        {
            FrameList.Add(CreateFrame(BandCount, Width, BandNames));
        }
    }

    public BandCount BandCount { get; }
    public LineWidth Width { get; }
    public FrameCount Lines { get; }
    public string Description { get; set; } = "";
    public BandNames BandNames { get; }
    public DataSize DataSize { get; }
    public RgbBands RgbBands { get; set; }
    public RtReferenceTarget ReferenceTarget { get; set; }
    /// <summary>
    /// Computed on the first call and then cached, so later changes to frame values or RgbBands do
    /// not refresh it.
    /// </summary>
    public MaxSignal? GetMaxSignal() => _maxSignal ??= MaxSignal.FromMaxValue(FrameList, RgbBands);
    public List<T> FrameList { get; } = new();

    /// <summary>
    /// Writes the same spectrum into every column of every line, with value[i] going to row i. Only
    /// the first value.Length rows are written.
    /// </summary>
    public void SetDefaultSpectrum(float[] value)
    {
        foreach (var frame in FrameList)
        {
            for (var j = 0; j < frame.Columns.Value; j++)
            {
                for (var i = 0; i < value.Length; i++)
                {
                    frame[i, j] = value[i];
                }
            }
        }
    }

    public void SetSpectrum(int line, int column, float[] spectrum)
    {
        var data = FrameList[line];
        for (var i = 0; i < spectrum.Length; i++)
        {
            data[i, column] = spectrum[i];
        }
    }

    public float GetValue(int frame, int w, int p)
    {
        return FrameList[frame][w, p];
    }

    public void SetValue(int frame, int w, int p, float value)
    {
        FrameList[frame][w, p] = value;
    }

    public float this[int frame, int w, int p]
    {
        get => FrameList[frame][w, p];
        set => FrameList[frame][w, p] = value;
    }

    public float Value
    {
        set
        {
            foreach (var frame in FrameList)
            {
                var size = frame.FrameSize;
                for (var i = 0; i < size; i++)
                {
                    frame[i] = value;
                }
            }
        }
    }

    /// <summary>
    /// The seed defaults to 0, so repeated calls give the same cube. Each element is low +
    /// v·(high−low) with v from NextDouble; for example, low 10, high 20 and v 0.25 give 12.5.
    /// </summary>
    public void Random(float low, float high, int seed = 0)
    {
        var random = new Random(seed);
        var range = high - low;

        foreach (var frame in FrameList)
        {
            var size = frame.FrameSize;
            for (var i = 0; i < size; i++)
            {
                var v = (float)random.NextDouble();
                frame[i] = (v * range) + low;
            }
        }
    }

    public RawHeader CreateHeader() => new(
        null,
        Lines,
        BandCount,
        Width,
        DataSize,
        RgbBands,
        BandNames);

    public Frame GetFrame(int i) => FrameList[i];

    /// <summary>
    /// Product of the four dimensions. For example, 100 lines, 200 bands, 640 pixels and a DataSize
    /// that casts to 4 give 51,200,000.
    /// </summary>
    public int TotalSize => Lines.Value * BandCount.Value * Width.Value * (int)DataSize;

    /// <summary>
    /// The base does nothing; only an override writes data.
    /// </summary>
    public virtual void Save(string folder, string name)
    {
    }
}
