using System.Globalization;
using System.Text;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Api.Util.Raw;

/// <summary>
/// Writes ENVI headers for the raw files of this runtime. The frame writers store every frame as
/// its band lines one after another in host byte order, so the header always says bil and byte
/// order 0.
/// </summary>
public static class RawFileHeaderWriter
{
    /// <summary>
    /// Extra text for the end of a header, with the ENVI file type it belongs to.
    /// </summary>
    public class ExtraHeaderValues
    {
        private readonly StringBuilder _text = new();

        public ExtraHeaderValues(string fileType)
        {
            FileType = fileType;
        }

        public string FileType { get; }

        public bool HasText => _text.Length > 0;

        public void Append(string text) => _text.Append(text);

        public override string ToString() => _text.ToString();
    }

    /// <summary>
    /// Saves to file, or to the file the header was read from when file is null.
    /// </summary>
    public static void WriteHeader(RawHeader header, string? file = null)
    {
        WriteHeader(file ?? header.File!, header.BandCount, header.LineWidth, header.BandNames, header.DataSize,
            header.RgbBands, header.FrameCount, header.Description, header.ReferenceTarget, header.HeaderOffset);
    }

    public static void WriteHeader(string headerFile, BandCount bandCount, LineWidth lineWidth, BandNames bandNames,
        DataSize dataSize, RgbBands? rgbBands, FrameCount frameCount, string? description,
        RtReferenceTarget? referenceTarget, long headerOffset, ExtraHeaderValues? extra = null)
    {
        var sb = new StringBuilder("ENVI\n");
        if (description != null)
        {
            sb.Append("description = {").Append(description).Append("}\n");
        }

        sb.Append("samples = ").Append(lineWidth.Value).Append('\n');
        sb.Append("lines = ").Append(frameCount.Value).Append('\n');
        sb.Append("bands = ").Append(bandCount.Value).Append('\n');
        sb.Append("header offset = ").Append(headerOffset).Append('\n');
        sb.Append("file type = ").Append(extra?.FileType ?? "ENVI Standard").Append('\n');
        sb.Append("data type = ").Append(DataTypeCode(dataSize)).Append('\n');
        sb.Append("interleave = bil\n");
        sb.Append("byte order = 0\n");
        // Numeric band names are wavelengths; any other names (e.g. prediction outputs) are band names.
        var numeric = bandNames.All(b => float.TryParse(b, NumberStyles.Float, CultureInfo.InvariantCulture, out _));
        sb.Append(numeric ? "wavelength = {" : "band names = {").Append(string.Join(", ", bandNames)).Append("}\n");
        if (rgbBands != null)
        {
            sb.Append("default bands = {").Append(string.Join(", ", rgbBands.Array().Select(b => b + 1))).Append("}\n");
        }

        if (referenceTarget != null)
        {
            sb.Append(referenceTarget.ToEnviHdrString()).Append('\n');
        }

        if (extra != null && extra.HasText)
        {
            sb.Append(extra).Append('\n');
        }

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(headerFile))!);
        File.WriteAllText(headerFile, sb.ToString());
    }

    /// <summary>
    /// The ENVI data type code: 1 byte, 12 unsigned 16-bit, 4 float, 5 double.
    /// </summary>
    private static int DataTypeCode(DataSize dataSize) => dataSize switch
    {
        DataSize.Byte => 1,
        DataSize.Short => 12,
        DataSize.Float => 4,
        DataSize.Double => 5,
        _ => throw new ArgumentException("No ENVI data type for " + dataSize)
    };
}
