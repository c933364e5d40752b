using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Evaluate;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Strategy;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.License;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Api;

/// <summary>
/// What the runtime predicts through, under the licence: the workflow's predictor turns camera
/// lines into frame stacks, the workflow's measurement strategy cuts them into measurements, and
/// each measurement is evaluated on a worker thread and handed to the callback.
/// </summary>
public class BreezeApi : IDisposable
{
    private readonly RtWorkflow _workflow;
    private readonly Action<WorkflowEvaluation> _measurementEvaluated;
    private readonly ReferenceHandler? _referenceHandler;
    private readonly RtReference _references;
    private readonly RtObjectIdentification _identification;
    private readonly Resolution _resolution;
    private EvaluateWorker? _evaluateWorker;
    private RtFrameStackList? _predicted;

    /// <param name="index">The camera's place in a multi-camera session; it picks the frame count.</param>
    /// <exception cref="BreezeLicense.LicenseException">The licence does not verify.</exception>
    public BreezeApi(BreezeLicense license, RtWorkflow workflow, WorkflowInfo workflowInfo, Action<Exception> onError,
        ReferenceHandler? referenceHandler, int index, Action<WorkflowEvaluation> measurementEvaluated)
    {
        license.AssertLicense();
        _workflow = workflow;
        _measurementEvaluated = measurementEvaluated;
        WorkflowInfo = workflowInfo;
        _referenceHandler = referenceHandler;
        _references = referenceHandler?.References ?? new RtReference();
        var camera = workflowInfo.Camera;
        Predictor = new RtFramePredictor(BreezeProgressImpl.CreateEmpty(), workflow, workflowInfo, workflowInfo.BandCount,
            workflowInfo.LineWidth, workflowInfo.BandNames, workflowInfo.RgbBands, workflowInfo.MaxSignal,
            new IntegrationTime.IntegrationTimes(camera != null ? new IntegrationTime(camera.IntegrationTime) : null),
            referenceHandler, workflow.PredictionMode.Setup.Chunks, onError);
        _identification = new RtObjectIdentification(workflow, workflowInfo, workflowInfo.CreateMeasurementStrategy(workflow, index));
        _resolution = new Resolution(workflowInfo.FieldOfView, workflowInfo.LineWidth);
        DescriptorNodes = Predictor.AnalyseTree.GetDescriptorNodes(workflow.SegmentationLevel, false);
    }

    public RtFramePredictor Predictor { get; }

    public WorkflowInfo WorkflowInfo { get; }

    public RtFramePredictor.ReferenceTypeEnum ReferenceType => WorkflowInfo.ReferenceType;

    public PredictionObject.PredictionObjectEventSettings PredObjectEventSettings => _workflow.PredObjectEventSettings;

    /// <summary>
    /// The descriptors of the objects at the workflow's segmentation level.
    /// </summary>
    public IReadOnlyList<DescriptorTreeNode> DescriptorNodes { get; }

    /// <summary>
    /// Predicts the lines, one frame stack each. The stacks stay valid until the next call: then
    /// the frames of those no measurement holds go back to their pools.
    /// </summary>
    public RtFrameStackList PredictFrameOnly(List<RawFrame> frames)
    {
        _predicted?.ReleaseFrameStacks();
        _predicted = new RtFrameStackList(frames.Count);
        foreach (var frameStack in Predictor.Apply(frames, _references))
        {
            _predicted.Add(frameStack);
        }
        return _predicted;
    }

    /// <summary>
    /// Adds the predicted line to the running measurement; a measurement it ends is queued for
    /// evaluation. The lines keep all their bands (no doOptimization).
    /// </summary>
    public void ObjectIdentification(RtFrameStack frameStack, bool doOptimization)
    {
        var end = _identification.ApplyFrameAndReturnMeasurementEnd(frameStack);
        if (end.MeasurementEnded)
        {
            Evaluate(end);
        }
    }

    /// <summary>
    /// The callback gets the evaluation on the worker thread; the lines are let go when it returns.
    /// A job that failed makes the next queueing (or the stop) throw its exception.
    /// </summary>
    private void Evaluate(RtObjectIdentification.MeasurementEndInformation end)
    {
        var framesAndRefs = new RtFramesAndRefs(end.FrameStackList!, _references, null, WorkflowInfo.Camera as Camera,
            WorkflowInfo.Motors, _referenceHandler);
        _evaluateWorker ??= new EvaluateWorker(_resolution, _ => false, WorkflowInfo);
        _evaluateWorker.QueueJob(new EvaluateJob(framesAndRefs, end.BaseArea!, end.FrameNumber, evaluation =>
        {
            try
            {
                _measurementEvaluated(evaluation);
            }
            finally
            {
                // The references are the reference handler's, in use by the next lines.
                evaluation.FrameAndRefs.CleanUp(false);
            }
        }));
    }

    /// <summary>
    /// Ends prediction: the running measurement is evaluated when forceMeasurementEnd (or the
    /// workflow's load command asks for it) and dropped otherwise, then the queued evaluations are
    /// finished. Prediction can start again afterwards.
    /// </summary>
    public void StopAndWaitUntilFinished(bool forceMeasurementEnd, CancellationToken? token = null)
    {
        var end = _identification.EndMeasurement();
        if (end.MeasurementEnded && (forceMeasurementEnd || WorkflowInfo.ForceMeasurementEnd))
        {
            Evaluate(end);
        }
        else
        {
            end.FrameStackList?.ReleaseFrameStacks();
        }
        _predicted?.ReleaseFrameStacks();
        _predicted = null;

        var worker = _evaluateWorker;
        if (worker == null)
        {
            return;
        }
        _evaluateWorker = null;
        worker.WaitOrThrow(token ?? CancellationToken.None);
        worker.StopAndWaitUntilFinished();
    }

    public void Dispose()
    {
        try
        {
            StopAndWaitUntilFinished(false);
        }
        finally
        {
            Predictor.Dispose();
        }
    }
}
