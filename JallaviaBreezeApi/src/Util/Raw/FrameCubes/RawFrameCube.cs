using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api.Util.Raw.FrameCubes;

/// <summary>
/// A cube of camera frames in the sample type of a raw file, written back as a raw file.
/// </summary>
public class RawFrameCube : FrameCube<RawFrame>
{
    public RawFrameCube(BandCount bands, LineWidth width, FrameCount lines, DataSize dataSize, BandNames? bandNames = null)
        : base(bands, width, lines, dataSize, bandNames)
    {
        CreateFrames();
    }

    /// <summary>
    /// An empty cube of the size of the file the header describes.
    /// </summary>
    public RawFrameCube(RawHeader header) : this(header.BandCount, header.LineWidth, header.FrameCount, header.DataSize, header.BandNames)
    {
        RgbBands = header.RgbBandsOrDefault();
        ReferenceTarget = header.ReferenceTarget;
        Description = header.Description ?? "";
    }

    protected override RawFrame CreateFrame(BandCount bands, LineWidth width, BandNames bandNames) =>
        RawHelper.CreateFrame(DataSize, bands, width, bandNames);

    public override void Save(string folder, string name)
    {
        RawFileWriter.WriteFramesAndHeader(folder, name, FrameList, BandNames, RgbBands, Description, null, ReferenceTarget);
    }

    /// <summary>
    /// Writes the raw file and its header beside it.
    /// </summary>
    public void Save(string rawFile) => Save(Path.GetDirectoryName(rawFile)!, Path.GetFileNameWithoutExtension(rawFile));
}
