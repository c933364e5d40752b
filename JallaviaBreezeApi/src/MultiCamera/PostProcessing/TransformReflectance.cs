/*
 * Converts a measurement with dark and white references into reflectance, and rewrites its raw
 * cube as 32-bit floats. Each reference is reduced to one frame, either directly or by averaging.
 * The white frame is optionally rescaled by a reference target. Every pixel and band is then
 * computed as (value − dark) / (white − dark). A pixel column is zeroed when more of its bands
 * than MaxSaturated are near the camera's max signal. Afterwards the metadata is marked as
 * reflectance, descriptors are cleared, the references are deleted and true is returned. Without
 * references nothing changes and false is returned.
 */
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Measure;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Api.MultiCamera.PostProcessing
{
    public class TransformReflectance
    {
        public static bool TransformImages(IBreezeProgress progress, Measurement measurement, int MaxSaturated)
        {
            if (measurement.HasReferences)
            {
                progress.InfoText = "Transforming to reflectance " + measurement.Name;

                var properties = measurement.MetaDataProperties;
                var isMultiCamera = properties.IsMultiCamera();

                // The saturation threshold is 99% of the stored max signal. For example, 4095
                // gives 4054.05. Bands below camera1BandCount use the first camera's threshold,
                // and the remaining bands use Camera2MaxSignal.
                var camera1MaxValue = properties.GetNumberFloat(isMultiCamera ? "Camera1MaxSignal" : "MaxSignal") * 0.99f;
                var camera1BandCount = properties.GetNumberInt(isMultiCamera ? "Camera1Wavelength" : "Wavelength");
                var camera2MaxValue = properties.GetNumberFloat("Camera2MaxSignal") * 0.99f;

                var rawFile = measurement.RawFile;
                var frames = rawFile.ReadFrames();
                var rawHeaderBytes = rawFile.ReadRawHeader();
                var rawHeader = rawFile.ReadHeader();
                var fCount = rawHeader.FrameCount.Value;
                var darkFrame = GetAverageFrame(measurement.DarkReference);
                var darkOrigLine = darkFrame.OrigLine;
                var whiteReference = measurement.WhiteReference;
                var whiteFrame = GetAverageFrame(measurement.WhiteReference);
                
                // Rescaling happens before whiteOrigLine is taken, so the formula below uses the
                // adjusted white values.
                if (whiteReference.ReferenceTarget != null)
                {
                    ApplyReferenceTarget(darkFrame, whiteFrame, whiteReference.ReferenceTarget);
                }

                var whiteOrigLine = whiteFrame.OrigLine;
                var refFrame = (FloatFrame)RawHelper.CreateFrame(DataSize.Float32Bit, rawHeader.BandCount, rawHeader.LineWidth, rawHeader.BandNames);
                var refOrigLine = refFrame.OrigLine;
                rawHeader.DataSize = DataSize.Float32Bit;

                using var rfw = new RawFileFrameWriter(rawFile.File, refFrame.Rows, refFrame.Columns, refFrame.DataType);
                rfw.WriteRawHeader(rawHeaderBytes);

                progress.SetMaximumAndReset(fCount);
                for (var f = 0; f < fCount; f++)
                {
                    var frame = frames[f];
                    var columns = frame.Columns.Value;
                    var rows = frame.Rows.Value;

                    new RtThreader(delegate (bool _, int start, int end)
                    {
                        for (int column = start; column < end; column++)
                        {
                            // Are sensors saturated...
                            var saturatedSensors = 0;
                            var row = 0;
                            // OrigLine is the frame flattened by rows, with index row × columns +
                            // column, and rows are bands. Starting at the column and adding
                            // columns each step walks down every band of one pixel.
                            var curPos = column;
                            while (row < rows)
                            {
                                var dt = frame[curPos];
                                if (row < camera1BandCount)
                                {
                                    if (dt > camera1MaxValue)
                                    {
                                        saturatedSensors++;
                                    }
                                }
                                else if (dt > camera2MaxValue)
                                {
                                    saturatedSensors++;
                                }
                                var dark = darkOrigLine[curPos];
                                float whiteAdjusted = whiteOrigLine[curPos] - dark;

                                // Example: a value of 600, dark 100 and white 1100 give 500 / 1000
                                // = 0.5. When white is not above dark, 0 is written instead of
                                // dividing by zero or by a negative.
                                if (whiteAdjusted > 0)
                                {
                                    refOrigLine[curPos] = ((dt - dark) / whiteAdjusted);
                                }
                                else
                                {
                                    refOrigLine[curPos] = 0;
                                }
                                row++;
                                curPos += columns;
                            }

                            // The whole pixel is blanked across all bands, including bands that
                            // were not saturated.
                            if (saturatedSensors > MaxSaturated)
                            {
                                row = 0;
                                curPos = column;
                                while (row < rows)
                                {
                                    refOrigLine[curPos] = 0;
                                    row++;
                                    curPos += columns;
                                }
                            }
                        }
                    }).Execute(columns);

                    rfw.WriteFrame(refFrame);
                    progress.IncStep(1);
                }
                RawFileHeaderWriter.WriteHeader(rawHeader);
                // MaxSignal becomes 1 because values are now fractions of the white reference. The
                // references are deleted because reflectance cannot be computed twice.
                properties.Add("TransformToReflectance", "True");
                properties.Add("MaxSignal", "1");
                measurement.Descriptors.Clear();
                measurement.Save();
                IRawFile.Delete(measurement.DarkReference);
                IRawFile.Delete(measurement.WhiteReference);
                measurement.CleanUp();
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// A single float frame is returned as it is, so the target rescaling changes that frame
        /// object. Otherwise the frames are combined into an AverageFrame.
        /// </summary>
        static FloatFrame GetAverageFrame(SpectralReference reference)
        {
            var frames = reference.ReadFrames();
            if (frames.Count == 1 && frames[0] is FloatFrame floatFrame)
            {
                return floatFrame;
            }
            return new AverageFrame(frames);
        }

        /// <summary>
        /// Does nothing when the target has no values. Otherwise targetValues needs one entry per
        /// band row.
        /// </summary>
        static void ApplyReferenceTarget(FloatFrame darkFrame, FloatFrame whiteFrame, RtReferenceTarget target)
        {
            var targetValues = target.Values;
            if (targetValues == null)
            {
                return;
            }

            for (int w = 0; w < whiteFrame.Columns.Value; w++)
            {
                for (int f = 0; f < whiteFrame.Rows.Value; f++)
                {
                    var dark = darkFrame[f, w];
                    var whiteAdjusted = whiteFrame[f, w] - dark;

                    // We learn about the difference between the calibration target and what target is represented by band f.
                    var multiplication = whiteAdjusted / targetValues[f];

                    // White becomes dark + (white − dark) / target, so the later reflectance is
                    // multiplied by the target. For example, with a target of 0.5, a sample that
                    // matches the white panel gives 0.5 instead of 1.
                    whiteFrame[f, w] = multiplication + dark;
                }
            }
        }
    }
}
