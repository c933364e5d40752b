/*
 * Replays a stored measurement's raw frames through a frame predictor and an RGB prediction mode,
 * broadcasting prediction lines over the runtime's stream server between StreamStarted and
 * EndOfStream events. The predictor and workflow info are built from the measurement's header,
 * metadata and max signal, and both are disposed when Perform returns.
 */
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Api.Util.Type;
using static Jallavia.Breeze.Api.Util.Type.IntegrationTime;
using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Runtime.PredictionModes;
using Jallavia.Breeze.Runtime.Tcp;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Runtime.SimulatedCamera;

public class ReRenderHelper
{
    public static void Perform(IBreezeProgress pManager, Runtime runtime, RtWorkflow workflow, Measurement measurement, string variable, bool blend, long frameOffset, bool useAnalyseTree)
    {
        var header = measurement.RawFile.ReadHeader();
        // Changes the caller's workflow: its MaxWidth becomes this recording's line width.
        workflow.MaxWidth = header.LineWidth!.Value;
        var rgbBands = header.RgbBandsOrDefault();
        var isXRay = ApplyChangesHandler.IsXRay(measurement.MetaDataProperties);
        var maxSignal = ApplyChangesHandler.GetOrCalculateMaxSignal(measurement, rgbBands, isXRay);
        var integrations = new IntegrationTimes(measurement.MetaDataProperties.IntegrationTime());
        using var info = new WorkflowInfo([measurement], rgbBands, maxSignal,
            true, false, true, false, isXRay)
        {
            BandNames = header.BandNames,
            UseAnalyseTree = useAnalyseTree,
            OnlyHolders = true
        };
        using var framePredictor = new RtFramePredictor(BreezeProgressImpl.CreateEmpty(), workflow, info,
            header.BandCount, header.LineWidth, header.BandNames, rgbBands,
            maxSignal, integrations, null, ApplyChangesHandler.DefaultChunks, null);
        var defaultRgbMode = new RgbPredictionModeHandler(workflow, framePredictor, measurement.ZalneTiaHeader);
        defaultRgbMode.Initialize(runtime, null, rgbBands, runtime.BroadcastPredictionLines, false);
        defaultRgbMode.VisualizationVariable = variable;
        defaultRgbMode.VisualizationBlend = blend;
        framePredictor.SetMeasurementForReuse(measurement);
        runtime.CameraLoader.Server.BroadcastEvent(DataStreamTcpServer.ServerEvent.StreamStarted);
        var externalReference = new RtReference(measurement);
        // Frames are read in DefaultChunks starting at frameOffset; abort is checked once per
        // stack, and breaking out of the loop still reaches the EndOfStream broadcast.
        foreach (var frameStack in measurement.RawFile.ReadFramesIterator(ApplyChangesHandler.DefaultChunks, null, frameOffset, true))
        {
            if (pManager.IsAborted())
            {
                break;
            }

            // Each stack goes through the predictor together with the reference built from the
            // measurement itself, and the result is passed to the RGB mode.
            defaultRgbMode.HandleFrameStack(framePredictor.Apply(frameStack, externalReference));
        }
        runtime.CameraLoader.Server.BroadcastEvent(DataStreamTcpServer.ServerEvent.EndOfStream);
    }
}
