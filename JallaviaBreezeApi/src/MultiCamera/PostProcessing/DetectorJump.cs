/*
 * Removes a run of overlapping bands from a measurement and, when present, its dark and white
 * references, rewriting each raw file with fewer bands. TransformImages finds the overlap from the
 * band names and, only when one is found, calls AdjustOverlap on each file, then records the
 * adjustment in the metadata and saves. AdjustOverlap loads every frame into memory, opens a
 * writer on the same file, rescales and compacts each frame column by column, and writes the
 * header last.
 */
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Measure;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Util;
using static Jallavia.Breeze.Api.Util.Type.RtThreader;

namespace Jallavia.Breeze.Api.MultiCamera.PostProcessing;
public class DetectorJump
{
    public static void TransformImages(IBreezeProgress progress, Measurement measurement)
    {
        RawHeader rawHeader = measurement.RawFile.ReadHeader();
        BandNames bandNames = rawHeader.BandNames;
        (int startOverlap, int endOverlap, int adjustmentBand) = bandNames.FindOverlap();
        // A negative start means no overlap was found, and the measurement is left unchanged.
        if (startOverlap >= 0)
        {
            progress.InfoText = "Applying detector jump adjustment to " + measurement.Name;
            progress.SetIndeterminate(true);

            BandNames adjustedBandNames = bandNames.RemoveOverlap((startOverlap, endOverlap, adjustmentBand));

            AdjustOverlap(progress, measurement.RawFile, adjustedBandNames, (startOverlap, endOverlap, adjustmentBand));

            // The references receive the same adjusted band names, so they keep the same band
            // layout as the measurement.
            if (measurement.HasReferences)
            {
                AdjustOverlap(progress, measurement.DarkReference, adjustedBandNames, (startOverlap, endOverlap, adjustmentBand));
                AdjustOverlap(progress, measurement.WhiteReference, adjustedBandNames, (startOverlap, endOverlap, adjustmentBand));
            }

            measurement.MetaDataProperties.Add("DetectorJumpAdjustment", "True");
            measurement.MetaDataProperties.Add("Wavelength", rawHeader.BandCount.Value.ToString());
            measurement.Save();

            measurement.CleanUp();
        }
    }

    private static void AdjustOverlap(IBreezeProgress progress, IRawFile rawFile, BandNames adjustedBandNames, (int, int, int) overlap)
    {
        // All frames and the raw header are read before the writer is opened on rawFile.File, so
        // the source data is already in memory when writing begins.
        List<RawFrame> frames = rawFile.ReadFrames();
        byte[] rawHeader = rawFile.ReadRawHeader();

        RawHeader header = rawFile.ReadHeader();
        int bandCount = header.BandCount.Value;

        // For example, an overlap of (10, 14, 20) on 100 bands gives an overlapSize of 4 and 96
        // output bands.
        int overlapSize = overlap.Item2 - overlap.Item1;
        BandCount adjustedBandCount = new(bandCount - overlapSize);
        // This one output frame is reused for every frame. The first Item1 bands plus the
        // bandCount - Item2 bands after the overlap fill all adjustedBandCount rows, so each cell
        // is overwritten before every write.
        RawFrame overlapFrame = RawHelper.CreateFrame(frames[0].DataType, adjustedBandCount, header.LineWidth, adjustedBandNames, 0);

        header.BandCount = adjustedBandCount;
        header.BandNames = adjustedBandNames;
        using var rawFileWriter = new RawFileFrameWriter(rawFile.File, header);
        rawFileWriter.WriteRawHeader(rawHeader);


        int frameCount = header.FrameCount.Value;
        progress.SetMaximumAndReset(frameCount);
        for (int i = 0; i < frameCount; i++)
        {
            RawFrame frame = frames[i];

            int columns = frame.Columns.Value;
            // The threader hands out ranges of columns. Each range writes only its own column j in
            // every band, so separate ranges never touch the same cells.
            new RtThreader((bool _, int start, int end) =>
            {
                for (int j = start; j < end; j++)
                {
                    float beforeOverlapAverage = 0;
                    int beforeOverlapCount = 0;
                    // The first average covers bands Item1 through Item2 - 2, and the second
                    // covers Item2 through Item3 inclusive. With (10, 14, 20), these are bands 10
                    // to 12 and bands 14 to 20.
                    for (int band = overlap.Item1; band < overlap.Item2 - 1; band++)
                    {
                        beforeOverlapAverage += frame[band, j];
                        beforeOverlapCount++;
                    }
                    beforeOverlapAverage /= beforeOverlapCount;

                    float afterOverlapAverage = 0;
                    int afterOverlapCount = 0;
                    for (int band = overlap.Item2; band <= overlap.Item3; band++)
                    {
                        afterOverlapAverage += frame[band, j];
                        afterOverlapCount++;
                    }
                    afterOverlapAverage /= afterOverlapCount;

                    // The factor scales the bands after the overlap so that their mean matches the
                    // mean of the bands before it. For example, 1200 before and 1000 after gives
                    // 1.2. A zero or negative mean leaves the bands unscaled, since it would make the
                    // division meaningless.
                    float adjustment = afterOverlapAverage > 0 ? beforeOverlapAverage / afterOverlapAverage : 1;

                    int outputBand = 0;

                    // Bands before the overlap are copied unchanged. Bands from Item2 up to
                    // bandCount are then scaled and packed directly after them, which drops bands
                    // Item1 through Item2 - 1.
                    for (int band = 0; band < overlap.Item1; band++)
                    {
                        overlapFrame[outputBand * columns + j] = frame[band * columns + j];
                        outputBand++;
                    }

                    for (int band = overlap.Item2; band < bandCount; band++)
                    {
                        overlapFrame[outputBand * columns + j] = frame[band * columns + j] * adjustment;
                        outputBand++;
                    }
                }
            }).Execute(columns);

            rawFileWriter.WriteFrame(overlapFrame);

            progress.IncStep(1);
        }

        // The header, now holding the reduced band count and names, is written only after every
        // frame has been written.
        RawFileHeaderWriter.WriteHeader(header);
    }
}
