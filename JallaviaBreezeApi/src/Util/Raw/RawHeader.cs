using System.Globalization;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Api.Util.Raw;

/// <summary>
/// The ENVI text header (.hdr) beside a raw file: cube size, sample type, layout and band names.
/// </summary>
public class RawHeader
{
    private readonly float? _reflectanceScaleFactor;

    public RawHeader(string file)
    {
        File = file;
        var hdr = new RtHdrParser(file);
        LineWidth = new LineWidth(GetInt(hdr, "samples"));
        FrameCount = new FrameCount(GetInt(hdr, "lines"));
        BandCount = new BandCount(GetInt(hdr, "bands"));
        DataSize = (DataSize)new RtHdrDataType(GetInt(hdr, "data type")).SampleSize;
        Interleave = Enum.Parse<Interleave>(hdr.GetValue("interleave") ?? "bil", true);
        ByteOrder = hdr.GetValue("byte order") == "1" ? ByteOrder.BigEndian : ByteOrder.LittleEndian;
        HeaderOffset = hdr.Contains("header offset") ? long.Parse(hdr.GetValue("header offset")!, CultureInfo.InvariantCulture) : 0;
        Description = hdr.GetValue("description");
        BandNames = hdr.Contains("wavelength") ? new BandNames(hdr.GetArray("wavelength"))
            : hdr.Contains("band names") ? new BandNames(hdr.GetArray("band names"))
            : BandNames.FromIndex(BandCount.Value);
        // ENVI numbers the default bands from 1.
        RgbBands = hdr.Contains("default bands")
            ? new RgbBands(hdr.GetArray("default bands").Select(b => int.Parse(b, CultureInfo.InvariantCulture) - 1).ToList())
            : null;
        ReferenceTarget = hdr.Contains("reference target")
            ? RtReferenceTarget.FromHdr(hdr.GetArray("reference target").Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray())
            : null;
        if (hdr.Contains("reflectance scale factor"))
        {
            _reflectanceScaleFactor = float.Parse(hdr.GetValue("reflectance scale factor")!, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>
    /// A header for data written by this runtime: band interleaved by line, in host byte order.
    /// </summary>
    public RawHeader(string? file, FrameCount frameCount, BandCount bandCount, LineWidth lineWidth, DataSize dataSize,
        RgbBands? rgbBands, BandNames bandNames)
    {
        File = file;
        FrameCount = frameCount;
        BandCount = bandCount;
        LineWidth = lineWidth;
        DataSize = dataSize;
        RgbBands = rgbBands;
        BandNames = bandNames;
    }

    /// <summary>
    /// The .hdr file this header was read from or is saved to.
    /// </summary>
    public string? File { get; }

    public LineWidth LineWidth { get; }
    public FrameCount FrameCount { get; set; }
    public BandCount BandCount { get; set; }
    public BandNames BandNames { get; set; }
    public DataSize DataSize { get; set; }
    public Interleave Interleave { get; } = Interleave.Bil;
    public ByteOrder ByteOrder { get; } = ByteOrder.LittleEndian;

    /// <summary>
    /// Bytes before the first frame in the raw file (a binary camera header).
    /// </summary>
    public long HeaderOffset { get; set; }

    public RgbBands? RgbBands { get; set; }
    public string? Description { get; set; }
    public RtReferenceTarget? ReferenceTarget { get; set; }

    public RgbBands RgbBandsOrDefault() => RgbBands ?? RgbBands.FromDefault(BandCount, BandNames);

    /// <summary>
    /// The factor that turns stored values back into reflectance, when the header has a reflectance
    /// scale factor; null otherwise.
    /// </summary>
    public float? GetScaling() => 1f / _reflectanceScaleFactor;

    /// <summary>
    /// The values of the "name = value" lines of the description, or null without a description.
    /// </summary>
    public DescriptionData? GetDescriptionData() => Description == null ? null : new DescriptionData(Description);

    public void Save(string? file) => RawFileHeaderWriter.WriteHeader(this, file);

    public static string FindHeaderFileByRaw(string rawFile) => Path.ChangeExtension(rawFile, ".hdr");

    public static RawHeader FindByRaw(string rawFile) => new(FindHeaderFileByRaw(rawFile));

    private static int GetInt(RtHdrParser hdr, string key) =>
        int.Parse(hdr.GetValue(key) ?? throw new InvalidDataException("Header has no " + key), CultureInfo.InvariantCulture);

    public class DescriptionData
    {
        public DescriptionData(string description)
        {
            foreach (var line in description.Split('\n'))
            {
                var split = line.IndexOf('=');
                if (split > 0 && line[..split].Trim() == "Integration time" &&
                    float.TryParse(line[(split + 1)..], NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                {
                    IntegrationTime = new IntegrationTime(value);
                }
            }
        }

        public IntegrationTime? IntegrationTime { get; }
    }
}
