/*
 * Turns a measurement's frames into a thumbnail. Live collects frames into a
 * MeasurementImageWriter, and Finish normalizes and writes the image, choosing PNG or JPG by size.
 * It then records the RGB bands and histogram range in the measurement's metadata. Nothing is
 * written when no frame was added.
 */
using Jallavia.Breeze.Api.Entry.Measurements;
using static Jallavia.Breeze.Api.Entry.Workflows.RtWorkflow;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using SkiaSharp;

namespace Jallavia.Breeze.Api.Util.Raw.ImageWriter;

public class MeasurementImageWriter : ImageWriter<Measurement>
{
    /// <summary>
    /// Takes the width, RGB bands and maximum signal from the camera. The histogram settings are
    /// updated from the camera only when given; otherwise null is passed.
    /// </summary>
    public MeasurementImageWriter(ICamera camera, SKRect? boundingBox = null, ImageHistogram? histogram = null)
        : base(
            new LineWidth(camera.ImageWidth),
            RgbBands.FromCamera(camera),
            new MaxSignal(camera.MaxSignal),
            histogram?.Update(camera),
            boundingBox)
    {
    }

    public MeasurementImageWriter(
        LineWidth width,
        RgbBands rgbBands,
        MaxSignal maxSignal,
        ImageHistogram? histogram = null,
        SKRect? boundingBox = null)
        : base(
            width,
            rgbBands,
            maxSignal,
            histogram,
            boundingBox)
    {
    }

    public override void WriteImageToDisk(Measurement measurement, in SKBitmap image)
    {
        if (ShouldWritePng(Count, Width))
        {
            WritePngToDisk(measurement.ThumbnailPngFile, image);
            return;
        }

        WriteJpgToDisk(measurement.ThumbnailJpgFile, image);
    }

    /// <summary>
    /// PNG is chosen when frames·4·width is below 100,000; for example, 100 frames at width 200
    /// give 80,000. With 1000 frames at width 640 the product is 2,560,000, so JPG is chosen. At
    /// 65535 frames or more, PNG is chosen regardless, since 65535 is the largest dimension a JPEG
    /// can hold.
    /// </summary>
    private static bool ShouldWritePng(int frames, int width)
    {
        var fs = frames * 4;
        var n = fs * (long)width;
        const long limit = 100000;
        const int jpgLimit = 65535;

        if (n < limit || frames >= jpgLimit)
        {
            return true;
        }

        return false;
    }


    public class Live
    {
        protected readonly MeasurementImageWriter imageWriter;

        public Live(LineWidth lineWidth, RgbBands rgbBands, MaxSignal maxSignal, ImageHistogram histogram)
        {
            imageWriter = new MeasurementImageWriter(
                lineWidth,
                rgbBands,
                maxSignal,
                histogram);
        }

        public void AddFrames(RtFrameStackList frameStacks)
        {
            foreach (var frameStack in frameStacks)
            {
                AddFrame(frameStack.ReferenceOrRawFrame);
            }
        }

        public void AddFrame(Frame frame)
        {
            imageWriter.Add(frame);
        }

        public void Finish(Measurement measurement)
        {
            Finish(measurement, imageWriter);
        }

        protected static void Finish(Measurement measurement, MeasurementImageWriter imageWriter)
        {
            // Nothing was added, so neither a thumbnail nor any metadata entry is produced.
            if (imageWriter.Count == 0)
            {
                return;
            }

            imageWriter.NormalizeAndWriteToDisk(measurement);

            var metaDataProperties = measurement.MetaDataProperties;
            // HistogramRange stores the six values from GetRange, joined with semicolons.
            metaDataProperties.Add("RgbBands", imageWriter.RgbBands.ToCommaSeparatedString());
            metaDataProperties.Add("HistogramRange", string.Join(";",
                imageWriter.GetRange().Select(r => RtDataFormat.ToString(r, 6))));
        }
    }
}
