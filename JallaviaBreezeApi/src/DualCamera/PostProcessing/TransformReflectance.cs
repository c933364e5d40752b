/*
 * Converts a measurement's raw intensity frames into reflectance and writes them back over its raw
 * file. The dark and white references are each reduced to one float frame, and the white is
 * optionally rescaled by a reference target. Every source value then becomes (value − dark) /
 * (white − dark), stored as 32-bit floats, and columns with too many saturated bands are zeroed.
 * Afterwards the header and metadata are updated, descriptors are cleared, the measurement is
 * saved and both reference files are deleted.
 */
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Measure;
using static Jallavia.Breeze.Api.Util.Measure.SpectralReference;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Api.DualCamera.PostProcessing;

public class TransformReflectance
{
    /// <summary>
    /// Returns false and changes nothing when the measurement has no references. MaxSaturated is
    /// how many saturated bands a column may have before the whole column is zeroed; a count equal
    /// to it still passes.
    /// </summary>
    public static bool TransformImages(IBreezeProgress progress, Measurement measurement, int MaxSaturated)
    {
        int camera1BandCount;
        float camera1MaxValue;
        float camera2MaxValue;
        float[] darkOrigLine;
        float[] whiteOrigLine;
        float[] refOrigLine;

        if (measurement.HasReferences)
        {
            progress.InfoText = "Transforming to reflectance " + measurement.Name;

            MetaDataProperties metaData = measurement.MetaDataProperties;
            bool isDual = metaData.IsDualCamera();
            // Thresholds sit 1% below the recorded maximum signal, so 4095 becomes 4054.05.
            // Single-camera files use the plain keys, while camera 2's threshold is read in every
            // case and applies only to bands at or above camera1BandCount.
            camera1MaxValue = metaData.GetNumberFloat(isDual ? "Camera1MaxSignal" : "MaxSignal", 0) * .99f;
            // Rows (bands) below this count are checked against camera 1's threshold. If the
            // fallback 0 is returned, every band is checked against camera 2's threshold.
            camera1BandCount = metaData.GetNumberInt(isDual ? "Camera1Wavelength" : "Wavelength", 0);
            camera2MaxValue = metaData.GetNumberFloat("Camera2MaxSignal", 0) * .99f;

            IRawFile rawFile = measurement.RawFile;
            List<RawFrame> srcFrameList = rawFile.ReadFrames();
            RawHeader srcHeader = rawFile.ReadHeader();
            int srcFrameCount = srcHeader.FrameCount!.Value;

            FloatFrame avgDark = GetAverageFrame(measurement.DarkReference);
            darkOrigLine = avgDark.OrigLine;

            WhiteReference spectraReferenceWhite = measurement.WhiteReference;
            FloatFrame avgWhite = GetAverageFrame(measurement.WhiteReference);
            // Target scaling must happen before the frame loop, because the loop reads the white
            // values through whiteOrigLine.
            if (spectraReferenceWhite.ReferenceTarget != null)
            {
                ApplyReferenceTarget(avgDark, avgWhite, spectraReferenceWhite.ReferenceTarget);
            }
            whiteOrigLine = avgWhite.OrigLine;

            // One 32-bit float frame sized from the header is reused for every source frame, and
            // each pass overwrites the columns it computes before the frame is written.
            FloatFrame refFrame = (FloatFrame)RawHelper.CreateFrame(DataSize.Bits32, srcHeader.BandCount, srcHeader.LineWidth, srcHeader.BandNames, 0);
            refOrigLine = refFrame.OrigLine;
            // The header is switched to 32-bit because the frames written back hold float
            // reflectance values.
            srcHeader.DataSize = DataSize.Bits32;

            using RawFileFrameWriter writer = new(rawFile.File, refFrame.Rows, refFrame.Columns, refFrame.DataType);

            progress.SetMaximumAndReset(srcFrameCount);
            for (int n = 0; n < srcFrameCount; n++)
            {
                RawFrame srcFrame = srcFrameList[n];

                int columns = srcFrame.Columns!.Value;
                int rows = srcFrame.Rows!.Value;
                // Each call handles the column range [start, end). A column touches only its own
                // indices in refOrigLine, so ranges can run in parallel without locking.
                RtThreader threader =
                    new(delegate (bool _/*doLogging*/, int start, int end)
                    {
                        for (int j = start; j < end; j++)
                        {
                            int numberOfSaturatedPixels = 0;
                            // Frame data is laid out row by row, so stepping index by columns
                            // walks one column down through all bands. With 640 columns, band 2 of
                            // column 5 is at 5 + 2·640 = 1285.
                            for (int i = 0, index = j; i < rows; i++, index += columns)
                            {
                                float value = srcFrame[index];
                                
                                // Rows before camera1BandCount belong to camera 1 and the rest to
                                // camera 2, each with its own saturation threshold.
                                if (i < camera1BandCount)
                                {
                                    if (value > camera1MaxValue)
                                    {
                                        ++numberOfSaturatedPixels;
                                    }
                                }
                                else
                                {
                                    if (value > camera2MaxValue)
                                    {
                                        ++numberOfSaturatedPixels;
                                    }
                                }

                                float minusDark = darkOrigLine[index];
                                float whiteMinusDark = whiteOrigLine[index] - minusDark;
                                // For example, value 600, dark 100 and white 1100 give (600 − 100)
                                // / (1100 − 100) = 0.5. A white no brighter than dark would divide
                                // by zero or flip the sign, so such pixels become 0.
                                if (0 < whiteMinusDark)
                                {
                                    refOrigLine[index] = (value - minusDark) / whiteMinusDark;
                                }
                                else
                                {
                                    refOrigLine[index] = 0;
                                }
                            }

                            // A column with more than MaxSaturated saturated bands is blanked
                            // entirely. With MaxSaturated 2, three saturated bands zero all its
                            // values, while two leave them as computed.
                            if (numberOfSaturatedPixels > MaxSaturated)
                            {
                                for (int i = 0, index = j; i < rows; i++, index += columns)
                                {
                                    refOrigLine[index] = 0;
                                }
                            }
                        }
                    });

                threader.Execute(columns);
                writer.WriteFrame(refFrame);

                progress.IncStep(1);
            }

            // The header is written after all frames and carries the new 32-bit data size.
            RawFileHeaderWriter.WriteHeader(srcHeader);
            
            // Change Raw file metadata
            metaData.Add("TransformToReflectance", "True");
            // Reflectance is normalised to the white reference, so 1 is the new full-scale signal.
            metaData.Add("MaxSignal", "1");

            // Delete descriptors
            measurement.Descriptors.Clear();
            
            // Saving comes before the reference files are deleted, so the metadata and descriptor
            // changes are stored first.
            measurement.Save();

            // Delete referece files
            IRawFile.Delete(measurement.DarkReference);
            IRawFile.Delete(measurement.WhiteReference);
            
            measurement.CleanUp();

            return true;
        }

        return false;
    }

    /// <summary>
    /// Reduces a reference to one float frame. A lone frame that is already a FloatFrame is
    /// returned itself, so later target scaling changes that frame directly. Anything else,
    /// including a single non-float frame, is averaged through AverageFrame.
    /// </summary>
    private static FloatFrame GetAverageFrame(SpectralReference reference)
    {
        List<RawFrame> frameList = reference.ReadFrames();
        return
            frameList.Count == 1
                ? frameList[0] as FloatFrame ?? new AverageFrame(frameList)
                : new AverageFrame(frameList);
    }

    /// <summary>
    /// Rescales the white reference to stand for full reflectance by dividing each band's
    /// white-minus-dark by that band's target value. For example, white 900, dark 100 and target
    /// 0.5 give 800 / 0.5 + 100 = 1700. Reflectance then comes out as target × (value − dark) /
    /// (original white − dark). targetValues is indexed by row, one value per band, and a null
    /// array leaves the white frame unchanged.
    /// </summary>
    private static void ApplyReferenceTarget(FloatFrame darkFrame, FloatFrame whiteFrame, RtReferenceTarget target)
    {
        float[]? targetValues = target.Values;
        if (null == targetValues)
        {
            return;//no processing if target has no values
        }
        for (int col = 0; col < whiteFrame.Columns.Value; col++)
        {
            for (int row = 0; row < whiteFrame.Rows.Value; row++)
            {
                float dark = darkFrame[row, col];
                float valueTarget = whiteFrame[row, col] - dark;
                whiteFrame[row, col] = (valueTarget / targetValues[row]) + dark;
            }
        }
    }
}
