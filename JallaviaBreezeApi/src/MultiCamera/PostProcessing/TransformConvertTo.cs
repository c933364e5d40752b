/*
 * Runs a measurement's raw frames through a real-time frame predictor and writes the results as a
 * new 32-bit float cube in the output folder. The raw header is read first, and the RGB or default
 * band names, the max signal and the integration times are used to set up the WorkflowInfo and the
 * RtFramePredictor. Frames are then read in chunks, predicted against the measurement's reference,
 * and written one by one. The header is written last, as measurement.hdr, marked as Float32. The
 * path of the written .raw file is returned.
 */
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;
using System.IO;

namespace Jallavia.Breeze.Api.MultiCamera.PostProcessing
{
    public class TransformConvertTo
    {
        public static string ConvertTo(IBreezeProgress progress, RtWorkflow workflow, Measurement measurement, RtWorkflow.ReferenceConvertTo convertTo, string outputFolder)
        {
            progress.InfoText = $"Converting to {convertTo}: {measurement.Name}";
            var measurementProperties = measurement.MetaDataProperties;

            var rawFile = measurement.RawFile;
            var rawHeaderBytes = rawFile.ReadRawHeader();
            var rawHeader = rawFile.ReadHeader();

            var rows = rawHeader.FrameCount.Value;
            var bandNames = rawHeader.RgbBandsOrDefault();
            var maxSignal = ApplyChangesHandler.GetOrCalculateMaxSignal(measurement, bandNames, false);
            // WorkflowInfo receives the RGB or default band names as a constructor argument, but
            // its BandNames property is then set to the full list from the header. Both
            // disposables live until the method returns.
            using var workflowInfo = new WorkflowInfo([measurement], bandNames, maxSignal, true, false, false, false, false) { ConvertTo = convertTo, BandNames = rawHeader.BandNames };
            var integrationTimes = new IntegrationTime.IntegrationTimes(measurement.MetaDataProperties.IntegrationTime());
            using var rtPredictor = new RtFramePredictor(progress, workflow,
                workflowInfo,
                rawHeader.BandCount,
                rawHeader.LineWidth,
                rawHeader.BandNames,
                bandNames,
                maxSignal, integrationTimes, null,
                ApplyChangesHandler.DefaultChunks, null);
            var reference = new Util.References.RtReference(measurement);
            progress.SetMaximumAndReset(rows);

            string fileToMaskCube = Path.Combine(outputFolder, "measurement.raw");
            using var rawFileWriterMask = new RawFileFrameWriter(fileToMaskCube, rawHeader.BandCount, rawHeader.LineWidth, DataSize.Float32Bit);
            rawFileWriterMask.WriteRawHeader(rawHeaderBytes);
            // The chunk size comes from the predictor, so each block passed to Apply has the size
            // the predictor was built for.
            var framesIterator = measurement.RawFile.ReadFramesIterator(rtPredictor.Chunks);
            foreach (var frames in framesIterator)
            {
                // An abort only stops the loop. The header is still written, the measurement is
                // still cleaned up, and the path is still returned, so the file may hold fewer
                // frames than the header's frame count.
                if (progress.IsAborted()) break;

                var calculatedFrames = rtPredictor.Apply(frames, reference, progress);
                foreach (var frame in calculatedFrames)
                {
                    rawFileWriterMask.WriteFrame(frame.ReferenceOrRawFrame);
                }
            }

            progress.Finished();
            progress.SetMaximumAndReset(rows);
            rawHeader.DataSize = DataSize.Float32Bit;
            RawFileHeaderWriter.WriteHeader(rawHeader, Path.Combine(outputFolder, "measurement.hdr"));
            measurement.CleanUp();
            return fileToMaskCube;
        }
    }
}
