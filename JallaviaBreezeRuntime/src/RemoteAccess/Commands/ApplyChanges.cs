/*
 * Remote command that reloads a set of measurements against a workflow and reapplies processing to
 * them. Execute deserializes the JSON line into an ApplyChangesCommand, builds an RtWorkflow from
 * its XML file and registers it with MasterCache before any loading. It then loads measurements
 * from one of three sources and passes them to ApplyChangesHandler.Perform, together with flags
 * from the command and from the runtime settings. The command derives from CommandDelayedResult,
 * returns an empty result once the handler finishes, and logs the elapsed time.
 */
using System;
using System.Collections.Generic;
using Jallavia.Breeze.Api.Entry;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Performance;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Client.Core.Commands;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Util;
using NLog;
using System.Linq;
using System.IO;
using System.Text.Json;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands
{
    internal class ApplyChanges : CommandDelayedResult
    {
        public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
        {
            var setup = JsonSerializer.Deserialize<ApplyChangesCommand>(arguments.JsonLine);
            Logger.Info("Starting");
            var workflow = new RtWorkflow(setup.XmlFile);
            // The workflow is registered with the shared master cache before any measurement is
            // loaded against it.
            MasterCache.Instance.SetMasterCacheInterface(workflow);
            var p = new PerformanceLogger();
            var progress = arguments.ProgressManager;
            List<Measurement> loadedMeasurements;
            // Sources are checked in order: an explicit file list first, then a folder list, then
            // the Folders string. The null-conditional Count treats a null list the same as an
            // empty one.
            if (setup.Files?.Count > 0)
            {
                // The output folder is created only when one is given, and only on the file-list
                // path.
                if (setup.OutputFolder != null)
                    Directory.CreateDirectory(setup.OutputFolder);

                loadedMeasurements = MeasurementHelper.LoadMeasurementFiles(progress, setup.Files, workflow, setup.OutputFolder, setup.External, p);
            }
            else if (setup.FoldersList?.Count > 0)
            {
                loadedMeasurements = MeasurementHelper.LoadMeasurements(progress, setup.FoldersList, workflow, p);
            }
            else
            {
                // Folders is a single semicolon-separated string; for example "C:\a;C:\b" is
                // loaded as two folders.
                loadedMeasurements = MeasurementHelper.LoadMeasurements(progress, setup.Folders.Split(";").ToList(), workflow, p);
            }
            // Measurement settings are reloaded after loading and before the handler runs.
            runtime.GetMeasurementSettings.Reload();
            ApplyChangesHandler.Perform(progress, loadedMeasurements, setup.UpdateMeasurementXmls, setup.UpdatePredictionFiles, setup.UpdateThumbnails, setup.UpdateRootSpectrum, runtime.Workspace.RuntimeSettings.UseHardwareAcceleration, setup.Reuse, saveOnnxInputImages: runtime.Workspace.RuntimeSettings.SaveOnnxInputImages);
            Logger.Info($"Done ({p.Stop()})");
            return new CommandResult();
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    }
}
