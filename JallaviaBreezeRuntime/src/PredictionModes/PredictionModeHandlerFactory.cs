/*
 * Chooses and prepares the prediction-mode handler for a workflow. Create maps the workflow's
 * prediction mode to a Normal, ObjectToPixels pipeline or RGB handler, and Initialize then gives
 * each handler the arguments its own Initialize overload needs. Callers call Create first and pass
 * its result to Initialize, and a mode or handler type that neither method covers throws.
 */
using System;
using Jallavia.Breeze.Api;
using Jallavia.Breeze.Api.Entry;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Runtime.PredictionModes
{
    public static class PredictionModeHandlerFactory
    {
        public static PredictionModeHandler Create(RtWorkflow workflow, RtFramePredictor predictor)
        {
            // Each supported mode maps to exactly one handler type, and only the RGB handler also
            // takes the predictor, which it uses to register itself as renderer.
            if (workflow.PredictionMode.Mode == RtPredictionModeType.Normal)
            {
                return new NormalPredictionModeHandler(workflow);
            }
            else if (workflow.PredictionMode.Mode == RtPredictionModeType.ObjectToPixels)
            {
                return new ObjectToPixelsPipelinePredictionModeHandler(workflow);
            }
            else if (workflow.PredictionMode.Mode == RtPredictionModeType.Rgb)
            {
                return new RgbPredictionModeHandler(workflow, predictor);
            }
            else
            {
                throw new Exception("Please handle new prediction mode");
            }
        }

        public static void Initialize(PredictionModeHandler predictionModeHandler, Runtime runtime, BreezeApi breezeApi, RtWorkflow rtWorkflow, ICamera camera, Runtime.FramePredictedEventHandler framePredictedEventHandler, ref Runtime.ObjectFoundEventHandler objectFoundEventHandler, bool createObjectShape)
        {
            // The RGB check must come before the Normal check, because RgbPredictionModeHandler
            // derives from NormalPredictionModeHandler and would otherwise be initialized without
            // its band rows.
            if (predictionModeHandler is ObjectToPixelsPipelinePredictionModeHandler pipelineHandler)
            {
                // Cleared first so that the pipeline handler's by-ref Initialize alone decides the
                // object-found handler, while the other modes leave the caller's value unchanged.
                objectFoundEventHandler = null;
                pipelineHandler.Initialize(runtime, breezeApi, rtWorkflow, camera, framePredictedEventHandler, ref objectFoundEventHandler, runtime.GetMeasurementSettings.UsePipelineRateKeeper);
            }
            else if (predictionModeHandler is RgbPredictionModeHandler rgbHandler)
            {
                RgbBands rgbBands = RgbBands.FromCamera(camera).FromActual(breezeApi.Predictor.Optimizer.ActualBandArray);
                rgbHandler.Initialize(runtime, breezeApi, rgbBands, framePredictedEventHandler, createObjectShape);
            }
            else if (predictionModeHandler is NormalPredictionModeHandler normalHandler)
            {
                normalHandler.Initialize(runtime, breezeApi, framePredictedEventHandler, createObjectShape);
            }
            else
            {
                throw new Exception("Please handle new prediction mode");
            }
        }
    }
}
