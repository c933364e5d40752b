/*
 * Applies a chosen transform to the measurements loaded from the requested folders. The JSON line
 * gives the method and folders; all other options come from the command's named arguments. The two
 * merge methods combine every loaded measurement into one new output folder. Every other method
 * runs Apply on each measurement in turn: optional backup, optional reference conversion, the
 * selected transform, then an optional rotation. One progress manager is shared by all steps, and
 * the loop stops early when it reports an abort.
 */
using NLog;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.MultiCamera.PostProcessing;
using KeypointDetectionAndRealign = Jallavia.Breeze.Api.DualCamera.PostProcessing.KeypointDetectionAndRealign;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Performance;
using Jallavia.Breeze.Client.Core.Commands;
using Jallavia.Breeze.Runtime.SimulatedCamera;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Util;
using Jallavia.Hardware.ZalneTia;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands {

    public class TransformData : CommandDelayedResult {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public override CommandResult Execute(CommandArgs arguments, Runtime runtime) {
            Logger.Info("Starting");

            var transformDataArguments = JsonSerializer.Deserialize<TransformDataArguments>(arguments.JsonLine)!;

            var performanceLogger = new PerformanceLogger();
            var progress = arguments.ProgressManager;

            // Measurements are loaded with a freshly constructed RtWorkflow; the ScaleUp merge
            // builds its own workflow from the XmlFile argument.
            var measurements = MeasurementHelper.LoadMeasurements(progress, transformDataArguments.Folders, new RtWorkflow(), performanceLogger);

            if(transformDataArguments.Method.Equals(TransformMethod.MergeSeparateFiles)) {
                var workflow = new RtWorkflow(arguments.GetValue("XmlFile"));
                // Both merge branches index the first measurement, so they throw when none was
                // loaded. Here the output name is the part of the first Folder before its first
                // underscore plus _Merged, e.g. Run7_Left gives Run7_Merged in the group folder;
                // an existing folder is reused.
                var measurementName = measurements[0].Folder.Split("_")[0];
                var outputFolder = Path.Combine(measurements[0].Group.Folder, measurementName + "_Merged");
                Directory.CreateDirectory(outputFolder);
                MergeHandler.Perform(progress, runtime.Workspace, workflow, measurements, "ScaleUp", outputFolder);
            } else if(transformDataArguments.Method.Equals(TransformMethod.MergeSeparateFilesZalneTia)) {
                var workflow = new RtWorkflow();
                var measurementName = arguments.GetValue("MeasurementName");
                var outputFolder = Path.Combine(measurements[0].Group.Folder, measurementName);
                // Unlike the other merge, this one stops if the folder named by MeasurementName
                // already exists.
                if(Directory.Exists(outputFolder))
                    throw new IOException($"Merge output measurement directory '{outputFolder}' already exists. Refusing to overwrite.");
                Directory.CreateDirectory(outputFolder);
                ZalneTiaMerge.Merge(progress, workflow, measurements, outputFolder);
            } else {
                foreach(var measurement in measurements) {
                    // Checked before each measurement, so an abort lets the current one finish and
                    // skips the rest.
                    if(progress.IsAborted())
                        break;

                    Apply(progress, measurement, transformDataArguments.Method, arguments);
                    progress.IncStepGroup();
                }
            }

            Logger.Info($"Done ({performanceLogger.Stop()})");
            return new CommandResult();
        }

        /// <summary>
        /// Only non-merge methods reach Apply, and each of them has a case below.
        /// </summary>
        private static void Apply(IBreezeProgress progress, Measurement measurement, TransformMethod method, CommandArgs arguments) {
            var header = measurement.RawFile.ReadHeader();
            // Progress counts this measurement's frames; FrameCount.Value throws if the header has
            // no frame count.
            progress.SetMaximumAndReset(header.FrameCount.Value);

            // Backup defaults to true, so files are copied aside unless the caller passes Backup
            // false.
            var doBackup = arguments.GetValue("Backup", true);
            if(doBackup)
                BackupFiles(progress, measurement);

            bool citiHasHandledReferenceConvert = false;
            // Unless the target is Reflectance, the image conversion runs first and reports
            // whether it already handled the reference conversion. That flag, or the measurement
            // having both references, is passed to the realign calls.
            var convertTo = arguments.GetValue("ConvertTo", RtWorkflow.ReferenceConvertTo.CITIOutput);
            if(convertTo != RtWorkflow.ReferenceConvertTo.Reflectance) {
                citiHasHandledReferenceConvert = TransformMeasurementData.TransformImages(progress, measurement, arguments.GetValueInt("MaxSaturated", 5), convertTo);
            }

            switch(method) {
                case TransformMethod.SurfAndRansac:
                    // These keypoint realign methods throw without KeypointDetectionOptions; each
                    // realign is followed by DetectorJump on the same measurement.
                    KeypointDetectionAndRealign.TransformImages(
                        progress, 
                        measurement, 
                        citiHasHandledReferenceConvert || measurement.HasBothReferences, 
                        KeypointDetectionAndRealign.KeypointDetectionAlgorithm.SurfLensAlign, 
                        arguments.GetValueOrThrowException("KeypointDetectionOptions"));
                    DetectorJump.TransformImages(progress, measurement);
                    break;
                case TransformMethod.SiftAndRansac:
                    KeypointDetectionAndRealign.TransformImages(
                        progress,
                        measurement,
                        citiHasHandledReferenceConvert || measurement.HasBothReferences,
                        KeypointDetectionAndRealign.KeypointDetectionAlgorithm.SiftLensAlign,
                        arguments.GetValueOrThrowException("KeypointDetectionOptions"));
                    DetectorJump.TransformImages(progress, measurement);
                    break;
                case TransformMethod.OrbAndRansac:
                    KeypointDetectionAndRealign.TransformImages(
                        progress,
                        measurement,
                        citiHasHandledReferenceConvert || measurement.HasBothReferences,
                        KeypointDetectionAndRealign.KeypointDetectionAlgorithm.OrbLensAlign,
                        arguments.GetValueOrThrowException("KeypointDetectionOptions"));
                    DetectorJump.TransformImages(progress, measurement);
                    break;
                // ContourCentroids is the only realign method here that accepts a missing
                // KeypointDetectionOptions.
                case TransformMethod.ContourCentroids:
                    KeypointDetectionAndRealign.TransformImages(
                        progress,
                        measurement,
                        citiHasHandledReferenceConvert || measurement.HasBothReferences,
                        KeypointDetectionAndRealign.KeypointDetectionAlgorithm.IntensityMoment,
                        arguments.GetValueOrNull("KeypointDetectionOptions"));
                    DetectorJump.TransformImages(progress, measurement);
                    break;
                case TransformMethod.DetectorJump:
                    DetectorJump.TransformImages(progress, measurement);
                    break;
                case TransformMethod.RotateRight:
                case TransformMethod.RotateLeft:
                    // Both rotate methods share this call; the flag is true only for RotateRight.
                    TransformRotate.TransformImages(progress, measurement, method == TransformMethod.RotateRight);
                    break;
                case TransformMethod.SpectrumMask:
                    TransformCropSpectrum.Mask(progress, measurement, arguments);
                    break;
                case TransformMethod.SpectrumCrop:
                    TransformCropSpectrum.Crop(progress, measurement, arguments);
                    break;
                case TransformMethod.PixelMask:
                    TransformMaskPixels.TransformImages(progress, measurement, arguments);
                    break;
                case TransformMethod.Smooth:
                    TransformSmooth.TransformImages(progress, measurement, arguments);
                    break;
                case TransformMethod.CompressReferences:
                    CompressData.CompressReferences(progress, measurement, arguments);
                    break;
            }

            // Any method can be followed by an extra rotation. An empty or absent Rotate does
            // nothing, Right rotates right, and any other text rotates left, including lowercase
            // right, because the comparison is exact.
            var rotate = arguments.GetValue("Rotate", "");
            if(rotate.Length > 0) {
                TransformRotate.TransformImages(progress, measurement, rotate.Equals("Right"));
            }
        }

        /// <summary>
        /// Copies the measurement's files into a backup subfolder of its own folder and shows the
        /// progress as indeterminate meanwhile.
        /// </summary>
        private static void BackupFiles(IBreezeProgress progress, Measurement measurement) {
            progress.InfoText = "Backup before realign " + measurement.Name;
            progress.SetIndeterminate(true);
            var backupFolder = Path.Combine(measurement.Folder, "backup");
            FileHelper.CopyToFolder(measurement, backupFolder, true);
        }

        #region Method Handling

        /// <summary>
        /// The converter lets Method appear in the JSON by name, e.g. SiftAndRansac.
        /// </summary>
        [JsonConverter(typeof(JsonStringEnumConverter<TransformMethod>))]
        public enum TransformMethod {
            SurfAndRansac,
            DetectorJump,
            SiftAndRansac,
            OrbAndRansac,
            RotateRight,
            RotateLeft,
            SpectrumMask,
            SpectrumCrop,
            PixelMask,
            Smooth,
            ContourCentroids,
            CompressReferences,
            MergeSeparateFiles,
            MergeSeparateFilesZalneTia
        }
        #endregion Method Handling

        /// <summary>
        /// Shape of the command's JSON line; every other option is read from CommandArgs values.
        /// </summary>
        public class TransformDataArguments {
            public TransformMethod Method { get; set; }
            public List<string> Folders { get; set; }
        }
    }
}
