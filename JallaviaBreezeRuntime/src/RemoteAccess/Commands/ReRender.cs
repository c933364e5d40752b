/*
 * Re-renders a visualization for a single measurement. It builds a workflow from the given XML
 * file and registers it with the master cache. It then takes the measurement from the measurement
 * cache by UID, or loads it from a folder if the cache has none. Finally it passes both to the
 * re-render helper with the chosen variable and options.
 */
using Jallavia.Breeze.Api.Entry;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Util.Performance;
using Jallavia.Breeze.Runtime.SimulatedCamera;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Runtime.RemoteAccess.Commands;

internal class ReRender : CommandDelayedResult
{
    public override CommandResult Execute(CommandArgs arguments, Runtime runtime)
    {
        var rtWorkflow = new RtWorkflow(arguments.GetValueOrThrowException("XmlFile"), 0);
        // The workflow is registered as the master cache interface before any measurement is
        // looked up or loaded.
        MasterCache.Instance.SetMasterCacheInterface(rtWorkflow);
        var performanceLogger = new PerformanceLogger(0);
        var progress = arguments.ProgressManager;
        // A cached measurement for the UID takes priority; the folder is loaded only when the
        // cache has none.
        Measurement measurement = MeasurementCache.Instance().Get(arguments.GetValue("UID"));
        if (measurement == null)
        {
            // Only the first loaded measurement is used.
            measurement =
                MeasurementHelper.LoadMeasurements(progress, [arguments.GetValueOrThrowException("Folder")],
                    rtWorkflow,
                    performanceLogger)[0];
        }

        // When the arguments are absent, blending is off, the frame offset is 0 and the analyse
        // tree is used.
        ReRenderHelper.Perform(
            progress,
            runtime,
            rtWorkflow,
            measurement,
            arguments.GetValueOrThrowException("VisualizationVariable"),
            arguments.GetValueBool("VisualizationBlend", false),
            arguments.GetValue<long>("FrameOffset", 0),
            arguments.GetValueBool("UseAnalyseTree", true)
        );
        // The result carries no payload.
        return new CommandResult(cacheable: true);
    }
}
