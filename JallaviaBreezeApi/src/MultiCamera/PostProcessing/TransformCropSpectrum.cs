/*
 * Removes spectral bands from a measurement's cube, and from its dark and white references when it
 * has them. Each file is rewritten in place, frame by frame, keeping only the kept band indexes.
 * Mask takes the indexes to drop from the semicolon-separated "Band" argument. Crop turns the
 * argument's first and last values into the set of bands that lie outside that range. Both paths
 * meet in the private Mask, which also records "Wavelength" and "Transform" metadata, saves and
 * cleans up. If there is nothing to drop, nothing is touched.
 */
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;
using System.Collections.Generic;

namespace Jallavia.Breeze.Api.MultiCamera.PostProcessing
{
    public class TransformCropSpectrum
    {
        public static void Mask(IBreezeProgress progress, Measurement measurement, CommandArgs arguments)
        {
            // Here the Band list holds the bands to remove. For example, "1;3" drops bands 1 and 3
            // and keeps all others.
            Mask(progress, measurement, GetBand(arguments.GetValueOrThrowException("Band")), "SpectrumMask");
        }

        /// <summary>
        /// Keeps the bands from the first to the last index of the Band list, for example 2;5 keeps
        /// bands 2, 3, 4 and 5, and removes the others as Mask does.
        /// </summary>
        public static void Crop(IBreezeProgress progress, Measurement measurement, CommandArgs arguments)
        {
            var band = GetBand(arguments.GetValueOrThrowException("Band"));
            var bandCount = measurement.RawFile.ReadHeader().BandCount.Value;
            // Only band[0] and band[^1] count, and values in between are ignored. A single value
            // such as "3" keeps only band 3. Because the list is used in the order given, "5;2"
            // masks every band.
            var maskedBands = Enumerable.Range(0, bandCount).Where(b => b < band[0] || b > band[^1]).ToArray();
            Mask(progress, measurement, maskedBands, "SpectrumCrop");
        }

        static void Mask(IBreezeProgress progress, Measurement measurement, int[] maskedBands, string transform)
        {
            var header = measurement.RawFile.ReadHeader();
            var bandNames = header.BandNames;
            // An empty mask, such as a crop that covers every band, leaves the files and the
            // metadata unchanged.
            if (maskedBands.Length > 0)
            {
                progress.InfoText = "Applying mask to " + measurement.Name;
                progress.SetIndeterminate(true);
                var adjustedBandNames = bandNames.Mask(maskedBands);
                // GetKeepedIndexes yields the complement in ascending order. Duplicates and
                // out-of-range entries in the mask have no effect. For example, mask {1,3} with
                // size 5 gives {0,2,4}.
                var bandKeeped = GetKeepedIndexes(maskedBands, bandNames.Count);
                Mask(progress, measurement.RawFile, adjustedBandNames, bandKeeped);
                if (measurement.HasReferences)
                {
                    Mask(progress, measurement.DarkReference, adjustedBandNames, bandKeeped);
                    Mask(progress, measurement.WhiteReference, adjustedBandNames, bandKeeped);
                }
                // The header is the one that masking changed, so this is the band count left.
                measurement.MetaDataProperties.Add("Wavelength", header.BandCount.Value.ToString());
                measurement.MetaDataProperties.Add("Transform", transform);
                measurement.Save();
                measurement.CleanUp();
            }
        }

        static int[] GetBand(string bandStr)
        {
            string[] b = bandStr.Split(";");
            int[] bandMask = new int[b.Length];
            for (int i = 0; i < b.Length; i++)
            {
                bandMask[i] = b[i].ToNumberInt();
            }
            return bandMask;
        }

        static int[] GetKeepedIndexes(int[] mask, int size)
        {
            var mask2 = new HashSet<int>(mask);
            var bandKeeped = new List<int>();
            for (var i = 0; i < size; i++)
            {
                if (!mask2.Contains(i))
                {
                    bandKeeped.Add(i);
                }
            }
            return bandKeeped.ToArray();
        }

        static void Mask(IBreezeProgress progress, IRawFile rawFile, BandNames adjustedBandNames, int[] bandKeeped)
        {
            // All frames are read into memory before the writer opens the same file, because the
            // file is overwritten while the frames are copied.
            var frames = rawFile.ReadFrames();
            var rawHeaderBytes = rawFile.ReadRawHeader();
            var rawHeader = rawFile.ReadHeader();
            var numBands = rawHeader.BandCount.Value;
            var newBandNumber = new BandCount(bandKeeped.Length);
            // One output frame keeps the source data type and is reused for every frame. This read
            // of frames[0] needs the file to hold at least one frame.
            RawFrame maskedFrame = RawHelper.CreateFrame(frames[0].DataType, newBandNumber, rawHeader.LineWidth, adjustedBandNames);

            // The header copy is changed before the writer is built from it, so the writer uses
            // the reduced band count.
            rawHeader.BandCount = newBandNumber;
            rawHeader.BandNames = adjustedBandNames;

            using var rawFileWriterMask = new RawFileFrameWriter(rawFile.File, rawHeader);
            rawFileWriterMask.WriteRawHeader(rawHeaderBytes);
            var frameNumber = rawHeader.FrameCount.Value;
            progress.SetMaximumAndReset(frameNumber);
            for (var f = 0; f < frameNumber; f++)
            {
                var frame = frames[f];
                var columns = frame.Columns.Value;
                // Execute splits the column range into [start, end) spans. Each span writes only
                // its own columns of maskedFrame, so the spans never overlap.
                new RtThreader(delegate (bool _, int start, int end)
                {
                    for (int i = start; i < end; i++)
                    {
                        for (var b = 0; b < bandKeeped.Length; b++)
                        {
                            maskedFrame[b, i] = frame[bandKeeped[b], i];
                        }
                    }
                }).Execute(columns);

                rawFileWriterMask.WriteFrame(maskedFrame);
                progress.IncStep(1);
            }
            // The updated header, with the new band count and names, is written after all frames.
            RawFileHeaderWriter.WriteHeader(rawHeader);
        }
    }
}
