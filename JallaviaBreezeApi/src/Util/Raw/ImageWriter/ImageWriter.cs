using static Jallavia.Breeze.Api.Entry.Workflows.RtWorkflow;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Type;
using SkiaSharp;

namespace Jallavia.Breeze.Api.Util.Raw.ImageWriter;

/// <summary>
/// Builds a thumbnail with one image row per frame from its three RGB bands, stretched by the
/// histogram of all rows, and lets the subclass write it where its output belongs.
/// </summary>
public abstract class ImageWriter<T>
{
    private readonly NormalizeHistogram _normalizeHistogram;
    private readonly List<ushort[,]> _dataList = new();
    private readonly int _pStart;
    private readonly int _pEnd;

    protected ImageWriter(LineWidth width, RgbBands rgbBands, MaxSignal maxSignal, ImageHistogram? histogram,
        SKRect? boundingBox = null)
    {
        _normalizeHistogram = new NormalizeHistogram(histogram, rgbBands, maxSignal);
        // A bounding box keeps only its columns of each frame.
        _pStart = boundingBox.HasValue ? (int)boundingBox.Value.Left : 0;
        _pEnd = boundingBox.HasValue ? (int)boundingBox.Value.Right : width.Value;
    }

    public abstract void WriteImageToDisk(T output, in SKBitmap image);

    public RgbBands RgbBands => _normalizeHistogram.RgbBands;

    /// <summary>
    /// Rows (frames) added so far.
    /// </summary>
    public int Count => _dataList.Count;

    public int Width => _pEnd - _pStart;

    public void Add(Frame frame)
    {
        _dataList.Add(_normalizeHistogram.Add(frame, _pStart, _pEnd));
    }

    public void Add(IEnumerable<Frame> frames)
    {
        foreach (var frame in frames)
        {
            Add(frame);
        }
    }

    public void NormalizeAndWriteToDisk(T output)
    {
        _normalizeHistogram.Normalize(_dataList, Width);
        using var image = ConvertDataListToImage(_dataList);
        WriteImageToDisk(output, image);
    }

    /// <summary>
    /// Min and max of each channel after normalization, as fractions of the max signal.
    /// </summary>
    public float[] GetRange() => _normalizeHistogram.GetRange();

    protected static void WritePngToDisk(string file, SKBitmap image) => Encode(file, image, SKEncodedImageFormat.Png);

    protected static void WriteJpgToDisk(string file, SKBitmap image) => Encode(file, image, SKEncodedImageFormat.Jpeg);

    private static void Encode(string file, SKBitmap image, SKEncodedImageFormat format)
    {
        using var data = image.Encode(format, 90);
        using var stream = File.Create(file);
        data.SaveTo(stream);
    }

    /// <summary>
    /// One image row per entry; each entry holds the normalized 0..255 red, green and blue value of
    /// every pixel.
    /// </summary>
    public static SKBitmap ConvertDataListToImage(List<ushort[,]> dataList)
    {
        var width = dataList.Count > 0 ? dataList[0].GetLength(0) : 0;
        var bitmap = new SKBitmap(width, dataList.Count, SKColorType.Rgba8888, SKAlphaType.Opaque);
        for (var y = 0; y < dataList.Count; y++)
        {
            var data = dataList[y];
            for (var x = 0; x < width; x++)
            {
                bitmap.SetPixel(x, y, new SKColor((byte)data[x, 0], (byte)data[x, 1], (byte)data[x, 2]));
            }
        }

        return bitmap;
    }
}
