/*
 * Removes a band range where two runs of bands overlap and rescales the bands above it so their
 * level meets the bands below. TransformImages finds the overlap in the band names. It runs
 * AdjustOverlap on the measurement and, when present, on its dark and white references, using the
 * same new band names and overlap so all three keep one layout. It then records metadata and
 * saves. AdjustOverlap reads the frames and header first, then rewrites the same file frame by
 * frame with the shortened band list and writes the header last.
 */
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Api.DualCamera.PostProcessing;

public class DetectorJump
{
    public static void TransformImages(IBreezeProgress progress,
    Measurement measurement)
    {
        var header = measurement.RawFile.ReadHeader();
        var bandNames = header.BandNames;
        var overlap = bandNames.FindOverlap();
        // A negative first item means no overlap was found; the file is then left as it is and
        // nothing is saved.
        if (overlap.Item1 >= 0)
        {
            progress.InfoText = "Applying detector jump adjustment to " + measurement.Name;
            progress.SetIndeterminate(true);

            var adjustedBandNames = bandNames.RemoveOverlap(overlap);
            AdjustOverlap(progress, measurement.RawFile, adjustedBandNames, overlap);

            // Adjust references
            if (measurement.HasReferences)
            {
                AdjustOverlap(progress, measurement.DarkReference, adjustedBandNames, overlap);
                AdjustOverlap(progress, measurement.WhiteReference, adjustedBandNames, overlap);
            }

            measurement.MetaDataProperties.Add("DetectorJumpAdjustment", "True");
            measurement.MetaDataProperties.Add("Wavelength", header.BandCount.Value.ToString());
            measurement.Save();
            measurement.CleanUp();
        }
    }

    /// <summary>
    /// The overlap tuple is (first dropped band, first kept upper band, last upper band used for
    /// the mean). Example: (100, 110, 119) on 200 bands gives overlapSize 10 and 190 output bands;
    /// bands 0..99 copy over, and bands 110..199 land at 100..189 multiplied by the factor.
    /// </summary>
    private static void AdjustOverlap(IBreezeProgress progress, IRawFile rawFile, BandNames adjustedBandNames,
    (int, int, int) overlap)
    {
        var frames = rawFile.ReadFrames();
        var header = rawFile.ReadHeader();
        var headerBandCount = header.BandCount.Value;

        var overlapSize = overlap.Item2 - overlap.Item1;
        var bandCount = new BandCount(headerBandCount - overlapSize);
        // One output frame is allocated and reused for every input frame; it is fully rewritten
        // for each frame before WriteFrame, and workers write disjoint columns.
        var overLappingFrame = Jallavia.Breeze.Api.Frames.RawHelper.CreateFrame(frames[0].DataType, bandCount,
            header.LineWidth, adjustedBandNames);

        // The header is changed before the writer is made, so the file is rewritten with the
        // reduced band count and names.
        header.BandCount = bandCount;
        header.BandNames = adjustedBandNames;
        using RawFileFrameWriter rawFileWriter = new RawFileFrameWriter(rawFile.File, header);
        {
            var frameCount = header.FrameCount.Value;
            progress.SetMaximumAndReset(frameCount);
            for (var frameI = 0; frameI < frameCount; frameI++)
            {
                var frame = frames[frameI];
                var columns = frame.Columns.Value;

                // Each worker gets a column range [start, end) and handles each of its columns on
                // its own.
                new RtThreader((_, start, end) =>
                {
                    for (var columnI = start; columnI < end; columnI++)
                    {
                        var firstSum = 0.0f;
                        var first = 0;
                        // The lower mean spans bands Item1 through Item2 - 2, which is 9 bands for
                        // (100, 110, 119); the upper mean spans Item2 through Item3 inclusive,
                        // which is 10 bands.
                        for (var i = overlap.Item1; i < overlap.Item2 - 1; i++)
                        {
                            firstSum += frame[i, columnI];
                            first++;
                        }

                        firstSum /= first;

                        var secondSum = 0.0f;
                        var second = 0;
                        for (var i = overlap.Item2; i <= overlap.Item3; i++)
                        {
                            secondSum += frame[i, columnI];
                            second++;
                        }

                        secondSum /= second;

                        // A mean that is zero, negative or NaN is never divided by, and that
                        // column is then written with its upper bands unscaled.
                        var factor = 1.0f;
                        if (secondSum > 0)
                        {
                            // Example: a lower mean of 800 and an upper mean of 1000 give factor
                            // 0.8, pulling the upper bands down to the lower level.
                            factor = firstSum / secondSum;
                        }

                        var src = 0;
                        // Frame data is flat and band-major: band b of column c sits at c + b *
                        // columns, so stepping by columns walks one column through its bands.
                        for (var dest = columnI; src < overlap.Item1; src++, dest += columns)
                        {
                            overLappingFrame[dest] = frame[dest];
                        }

                        var higher = overlap.Item2;
                        // Upper bands start at Item2 and shift down by overlapSize, closing the
                        // gap left by the dropped bands.
                        var destination = columnI + (higher - overlapSize) * columns;
                        var source = columnI + higher * columns;

                        while (higher < headerBandCount)
                        {
                            overLappingFrame[destination] = frame[source] * factor;
                            higher++;
                            destination += columns;
                            source += columns;
                        }
                    }
                }, -1).Execute(columns);

                rawFileWriter.WriteFrame(overLappingFrame);
                progress.IncStep();
            }

            RawFileHeaderWriter.WriteHeader(header);
        }
    }
}
