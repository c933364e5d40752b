/*
 * Drops the bands listed in the semicolon-separated Band argument from a measurement and, when
 * present, from its dark and white references, keeping the other bands in their original order.
 * TransformImages parses the list and works out the kept indices from the current band count. It
 * passes the same kept indices and masked band names to Mask for every file so they stay aligned,
 * then records the mask and the new band count in metadata and saves. Mask reads the frames and
 * header, then rewrites the same file with only the kept bands and writes the header last.
 */
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Util;
using System.Collections.Generic;

namespace Jallavia.Breeze.Api.DualCamera.PostProcessing;

public class TransformMask
{


    public static void TransformImages(IBreezeProgress progress, Measurement measurement, CommandArgs arguments)
    {
        var header = measurement.RawFile.ReadHeader();
        var bandNames = header.BandNames;
        var band = GetBand(arguments.GetValueOrThrowException("Band"));
        if (band.Length == 0)
        {
            return;
        }

        progress.InfoText = "Applying mask to " + measurement.Name;
        progress.SetIndeterminate(true);

        var adjustedBandNames = bandNames.Mask(band);
        var bandKeeped = GetKeepedIndexes(band, bandNames.Count);

        Mask(progress, measurement.RawFile, adjustedBandNames, bandKeeped);

        // Adjust references
        if (measurement.HasReferences)
        {
            Mask(progress, measurement.DarkReference, adjustedBandNames, bandKeeped);
            Mask(progress, measurement.WhiteReference, adjustedBandNames, bandKeeped);
        }

        measurement.MetaDataProperties.Add("Masked", "True");
        measurement.MetaDataProperties.Add("Wavelength", bandKeeped.Length.ToString());
        measurement.Save();
        measurement.CleanUp();
    }



    private static int[] GetBand(string bandStr)
    {
        var strings = bandStr.Split(";");
        var masked = new int[strings.Length];
        for (var index = 0; index < strings.Length; index++)
        {
            masked[index] = RtDataFormat.ToNumberInt(strings[index]);
        }

        return masked;
    }

    /// <summary>
    /// Example: mask {2, 5} and size 7 give [0, 1, 3, 4, 6]. Duplicates in the mask and indices
    /// outside 0..size-1 have no effect.
    /// </summary>
    private static int[] GetKeepedIndexes(int[] mask, int size)
    {
        HashSet<int> maskHash = new HashSet<int>(mask);
        List<int> keeped = new List<int>();
        for (int i = 0; i < size; i++)
        {
            if (!maskHash.Contains(i))
            {
                keeped.Add(i);
            }
        }

        return keeped.ToArray();
    }

    private static void Mask(IBreezeProgress progress, IRawFile rawFile, BandNames adjustedBandNames,
    int[] bandKeeped)
    {
        var frames = rawFile.ReadFrames();
        var header = rawFile.ReadHeader();
        var headerBandCount = header.BandCount.Value;

        var bandCount = new BandCount(bandKeeped.Length);
        // One output frame is reused for each input frame and filled completely before it is
        // written.
        var maskedFrame = Jallavia.Breeze.Api.Frames.RawHelper.CreateFrame(frames[0].DataType, bandCount,
            header.LineWidth, adjustedBandNames);

        // The header is changed before the writer is made, so the file is rewritten with the kept
        // band count and names.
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

                // Workers split the columns; output band i of each column takes input band
                // bandKeeped[i].
                new RtThreader((_, start, end) =>
                {
                    for (var columnI = start; columnI < end; columnI++)
                    for (var i = 0; i < bandKeeped.Length; i++)
                    {
                        maskedFrame[i, columnI] = frame[bandKeeped[i], columnI];
                    }

                }, -1).Execute(columns);

                rawFileWriter.WriteFrame(maskedFrame);
                progress.IncStep();
            }

            RawFileHeaderWriter.WriteHeader(header);
        }
    }
}
