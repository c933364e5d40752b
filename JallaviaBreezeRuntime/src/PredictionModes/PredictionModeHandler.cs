using System;
using System.Collections.Generic;
using Jallavia.Breeze.Api;
using Jallavia.Breeze.Api.Entry;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Runtime.Util.Prediction.Line;
using Jallavia.Breeze.Runtime.Util.Prediction.Format;

namespace Jallavia.Breeze.Runtime.PredictionModes
{
    /// <summary>
    /// Base handler for processing frames with different prediction modes.
    /// </summary>
    public abstract class PredictionModeHandler
    {
        /// <summary>
        /// Gets a bool indicating if the object shape should be composed.
        /// </summary>
        public bool CreateObjectShape { get; private set; }

        /// <summary>
        /// Gets or sets a bool indicating if the output needs to be blended with grayscale.
        /// </summary>
        public bool VisualizationBlend { get; set; }

        /// <summary>
        /// Gets how many different chunks the predictor is returning.
        /// </summary>
        public int Chunks { get; protected set; } = 1;

        /// <summary>
        /// Gets or sets the current variable to be visualized.
        /// </summary>
        public virtual string VisualizationVariable { get; set; } = "";

        /// <summary>
        /// The min and max of the prediction could be overwritten, only relevant for RGB.
        /// Format: min;max where min and max is numbers.
        /// </summary>
        public virtual string VisualizationVariableMinMax { get; set; } = "";

        /// <summary>
        /// Set by Initialize and null until it has run. HandleFrame and the drawing code depend on
        /// them.
        /// </summary>
        protected BreezeApi BreezeApi;
        protected Runtime.FramePredictedEventHandler FramePredictedEventHandler;
        protected List<Workflow.Analysis> Analyses;

        /// <summary>
        /// Initializes this object.
        /// </summary>
        /// <param name="runtime">Runtime.</param>
        /// <param name="breezeApi">BreezeAPI object.</param>
        /// <param name="framePredictedEventHandler">Event handler from running.</param>
        /// <param name="createObjectShape">A bool indicating if object shapes should be created.</param>
        /// <exception cref="ArgumentNullException">Exception if input is null.</exception>
        public void Initialize(Runtime runtime, BreezeApi breezeApi, Runtime.FramePredictedEventHandler framePredictedEventHandler, bool createObjectShape)
        {
            // Only runtime is checked. breezeApi and the event handler are stored as given.
            ArgumentNullException.ThrowIfNull(runtime);

            BreezeApi = breezeApi;
            FramePredictedEventHandler = framePredictedEventHandler;
            CreateObjectShape = createObjectShape;
            // Taken once from the runtime's workflow setup. Later changes to the setup are not
            // picked up here.
            Analyses = runtime.GetWorkflowSetup().Analyses;
        }

        /// <summary>
        /// Creates the stream format.
        /// </summary>
        /// <param name="rtWorkflow">RtWorkflow object.</param>
        /// <param name="workflow">Workflow object.</param>
        /// <param name="workflowInfo">Work flow info object.</param>
        /// <returns>A stream format.</returns>
        public abstract StreamFormat CreateStreamFormat(RtWorkflow rtWorkflow, Workflow workflow, WorkflowInfo workflowInfo);

        /// <summary>
        /// Receives one camera frame list and returns the predicted stacks, or null when nothing
        /// was predicted.
        /// </summary>
        public abstract RtFrameStackList HandleFrame(List<RawFrame> frame);

        /// <summary>
        /// Creates the object list format.
        /// </summary>
        /// <param name="rtWorkflow">RtWorkflow object.</param>
        /// <param name="workflow">Workflow object.</param>
        /// <param name="workflowInfo">Work flow info object.</param>
        /// <returns>An object list format or null if not applicable.</returns>
        public virtual ObjectFormat CreateObjectFormat(RtWorkflow rtWorkflow, Workflow workflow, WorkflowInfo workflowInfo)
        {
            // By default this mode produces no object list.
            return null;
        }

        /// <summary>
        /// Shared builder for subclasses. It reads LineWidth.Value, so the workflow info must have
        /// a line width set.
        /// </summary>
        protected static StreamFormat CreateStreamFormat(RtWorkflow rtWorkflow, WorkflowInfo workflowInfo, List<Line> lines)
        {
            return new StreamFormat
            {
                LineWidth = workflowInfo.LineWidth.Value,
                ColorScale = rtWorkflow.ColorScale.Name,
                ReverseColors = rtWorkflow.ColorScale.Reverse,
                Lines = lines,
            };
        }

        /// <summary>
        /// Shutter, camera and stop hooks do nothing here. Subclasses override only the ones they
        /// need.
        /// </summary>
        public virtual void OnCloseShutter()
        {
        }

        public virtual void OnOpenShutter()
        {
        }

        public virtual void OnCameraFrame()
        {
        }

        public virtual void Stop()
        {
        }
    }
}
