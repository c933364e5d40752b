using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Api.MultiCamera.PostProcessing
{
    public class TransformMeasurementData
    {
        /// <summary>
        /// Converts the raw data in place with the measurement's references, as the runtime's
        /// reference modules do: (raw - dark) / (white - dark) for reflectance, -log10 of that for
        /// absorbance, and radiance from the calibration in the ZalneTia binary header. A pixel with
        /// more than maxSaturated bands above 99% of the max signal is zeroed. Returns false and
        /// changes nothing when there is nothing to convert to or no reference to convert with.
        /// </summary>
        public static bool TransformImages(IBreezeProgress progress, Measurement measurement, int maxSaturated, RtWorkflow.ReferenceConvertTo convertTo)
        {
            if (convertTo is RtWorkflow.ReferenceConvertTo.None or RtWorkflow.ReferenceConvertTo.NoConversion
                || (!measurement.HasReferences && convertTo != RtWorkflow.ReferenceConvertTo.Radiance))
            {
                return false;
            }

            progress.InfoText = $"Transforming to {convertTo} {measurement.Name}";
            var properties = measurement.MetaDataProperties;
            var reference = new RtReference(measurement);
            var refFrame = RefFrame.CreateRefFrameFromReferences(reference, 1, null, false, convertTo, 0, null, reference.MeasurementIntegrationTime);
            var dark = refFrame.MinRefFrame;
            // Null with a dark reference only, which is then just subtracted.
            var oneDivRange = refFrame.OneDivAbsRefFrame;
            var absorbance = convertTo == RtWorkflow.ReferenceConvertTo.Absorbance;
            var saturation = properties.GetNumberNullIfMissing("MaxSignal") * 0.99 ?? double.MaxValue;

            var rawFile = measurement.RawFile;
            var frames = rawFile.ReadFrames();
            var rawHeaderBytes = rawFile.ReadRawHeader();
            var rawHeader = rawFile.ReadHeader();
            var frameCount = rawHeader.FrameCount.Value;
            var outFrame = new FloatFrame(rawHeader.BandCount, rawHeader.LineWidth, rawHeader.BandNames);
            rawHeader.DataSize = DataSize.Float32Bit;

            using var writer = new RawFileFrameWriter(rawFile.File, outFrame.Rows, outFrame.Columns, DataSize.Float32Bit);
            writer.WriteRawHeader(rawHeaderBytes);
            progress.SetMaximumAndReset(frameCount);
            for (var f = 0; f < frameCount; f++)
            {
                var frame = frames[f];
                var bands = frame.Rows.Value;
                new RtThreader((_, start, end) =>
                {
                    for (var p = start; p < end; p++)
                    {
                        var saturated = 0;
                        for (var b = 0; b < bands; b++)
                        {
                            var raw = frame[b, p];
                            if (raw > saturation)
                            {
                                saturated++;
                            }

                            var value = raw - dark[b, p];
                            if (oneDivRange != null)
                            {
                                value *= oneDivRange[b, p];
                            }

                            outFrame[b, p] = absorbance ? value > 0 ? -MathF.Log10(value) : 0 : value;
                        }

                        if (saturated > maxSaturated)
                        {
                            for (var b = 0; b < bands; b++)
                            {
                                outFrame[b, p] = 0;
                            }
                        }
                    }
                }).Execute(frame.Columns.Value);

                writer.WriteFrame(outFrame);
                progress.IncStep(1);
            }

            RawFileHeaderWriter.WriteHeader(rawHeader);
            properties.Add("TransformTo" + convertTo, "True");
            // 1 marks the max signal as unknown, so it is worked out again from the converted data.
            properties.Add("MaxSignal", "1");
            measurement.Descriptors.Clear();
            measurement.Save();
            // Without the references the conversion is not applied a second time.
            if (measurement.DarkReference != null)
            {
                IRawFile.Delete(measurement.DarkReference);
            }

            if (measurement.WhiteReference != null)
            {
                IRawFile.Delete(measurement.WhiteReference);
            }

            measurement.CleanUp();
            return true;
        }
    }
}
