/*
 * Configures thumbnail writing for spectral references, taking line width and RGB bands from the
 * raw header and scaling by the given max signal.
 */
using static Jallavia.Breeze.Api.Entry.Workflows.RtWorkflow;
using Jallavia.Breeze.Api.Util.Measure;
using Jallavia.Breeze.Api.Util.Type;
using SkiaSharp;

namespace Jallavia.Breeze.Api.Util.Raw.ImageWriter;

public class ReferenceImageWriter : ImageWriter<SpectralReference>
{
    /// <summary>
    /// No bounding box is passed, so the base uses its default for that argument.
    /// </summary>
    public ReferenceImageWriter(
        RawHeader header,
        MaxSignal maxSignal,
        ImageHistogram? imageHistogram)
        : base(header.LineWidth, header.RgbBandsOrDefault(), maxSignal, imageHistogram)
    {
    }

    /// <summary>
    /// References always write PNG, regardless of size.
    /// </summary>
    public override void WriteImageToDisk(SpectralReference output, in SKBitmap image)
    {
        WritePngToDisk(output.ThumbnailPngFile, image);
    }
}
