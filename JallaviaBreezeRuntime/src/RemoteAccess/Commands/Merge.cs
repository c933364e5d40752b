/*
 * Merges measurement results. A JSON command gives a workflow XML file, measurement folders, a
 * merge type and an output file. Measurements are loaded from the folders against that workflow
 * and merged in the runtime workspace, and the merged text is returned as a cacheable result. The
 * start and the end of the merge are logged.
 */
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Util.Performance;
using Jallavia.Breeze.Client.Core.Commands;
using Jallavia.Breeze.Runtime.SimulatedCamera;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Util;
using NLog;
using System.Text.Json;
using Jallavia.Breeze.Api.Util;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands;

public class Merge : CommandDelayedResult
{
    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
    {
        var mergeCommand = JsonSerializer.Deserialize<MergeCommand>(arguments.JsonLine);
        Logger.Info("Starting");
        var rtWorkflow = new RtWorkflow(mergeCommand.XmlFile, 0);
        var performanceLogger = new PerformanceLogger(0);
        var progress = arguments.ProgressManager;
        var measurements =
            MeasurementHelper.LoadMeasurements(progress, mergeCommand.Folders, rtWorkflow, performanceLogger);
        string merged = MergeHandler.Perform(progress, runtime.Workspace, rtWorkflow, measurements, mergeCommand.Type,
            mergeCommand.OutputFile);
        // The value returned by the performance logger's Stop goes into the final log line, giving
        // the merge timing.
        Logger.Info($"Done ({performanceLogger.Stop()})");
        return new CommandResult(output: merged, cacheable: true);
    }
}
