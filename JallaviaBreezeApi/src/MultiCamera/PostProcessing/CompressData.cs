/*
 * Writes each existing white and dark reference of a measurement as one averaged float frame in
 * the measurement folder, and renders a thumbnail of each reference. CompressReferences drives the
 * work and calls GenerateThumbnail before each write; GenerateThumbnail streams the reference
 * frames into an image writer while reporting progress.
 */
using Jallavia.Breeze.Api.Entry.Measurements;
using static Jallavia.Breeze.Api.Entry.Workflows.RtWorkflow;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Measure;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Raw.ImageWriter;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;
using SkiaSharp;
using static Jallavia.Breeze.Api.Entry.Measurements.ApplyChangesHandler;

namespace Jallavia.Breeze.Api.MultiCamera.PostProcessing;
public static class CompressData
{
    public static void CompressReferences(IBreezeProgress progress, Measurement measurement, CommandArgs arguments)
    {
        if (!measurement.WhiteReference.Exists() && !measurement.DarkReference.Exists())
            return;

        var header = measurement.RawFile.ReadHeader();
        // The thumbnail signal ceiling comes from the measurement metadata and falls back to 65535
        // when MaxSignal is missing.
        var maxSignal = new MaxSignal((float)(measurement.MetaDataProperties.GetNumberNullIfMissing("MaxSignal") ?? 65535d));


        // The measurement's header is changed to four-byte values and a single frame to match the
        // one averaged FloatFrame each reference becomes; both writes below share this header.
        header.DataSize = DataSize.Bytes4;
        header.FrameCount = new FrameCount(1);


        if (measurement.WhiteReference.Exists())
        {
            FloatMatrix data = measurement.WhiteReference.GetAverageMatrix();
            GenerateThumbnail(progress, measurement.WhiteReference, maxSignal);
            RawFileWriter.WriteFramesAndHeader(measurement.Folder, "whiteref_measurement", [FloatFrame.From(data)], header);
        }

        if (measurement.DarkReference.Exists())
        {
            var data = measurement.DarkReference.GetAverageMatrix();
            GenerateThumbnail(progress, measurement.DarkReference, maxSignal);
            RawFileWriter.WriteFramesAndHeader(measurement.Folder, "darkref_measurement", [FloatFrame.From(data)], header);
        }
    }

    private static void GenerateThumbnail(IBreezeProgress pManager, SpectralReference spectralReference, MaxSignal maxSignal)
    {
        RawHeader header = spectralReference.RawFile.ReadHeader();

        var thumbnailSettings = new ImageHistogram(0.01, 10000);
        var writer = new ReferenceImageWriter(header, maxSignal, thumbnailSettings);

        int[] bands = header.RgbBandsOrDefault().Array();
        int chunks = DefaultChunks;

        // Progress runs to the frame count but advances by a whole chunk each pass, so the final
        // step can overshoot when the frame count is not a multiple of the chunk size.
        pManager.SetMaximumAndReset(header.FrameCount.Value);

        foreach (var frameChunk in spectralReference.RawFile.ReadFramesIterator(chunks, bands))
        {
            // On abort the loop stops, but the image is still normalized and written from the
            // frames added so far.
            if (pManager.IsAborted())
                break;

            foreach (var frame in frameChunk)
            {
                writer.Add(frame);
            }

            pManager.IncStep(chunks);
        }

        writer.NormalizeAndWriteToDisk(spectralReference);
    }
}
