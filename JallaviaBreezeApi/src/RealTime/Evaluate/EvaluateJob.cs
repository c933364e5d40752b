using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.RealTime.Evaluate;

/// <summary>
/// The evaluation of one measurement, run by an EvaluateWorker: the workflow's analysis tree over
/// the measurement's frames from the base area, handed to the callback when done.
/// </summary>
public class EvaluateJob
{
    private readonly RtFramesAndRefs _framesAndRefs;
    private readonly ISpatialObject _baseArea;
    private readonly long _frameNumber;
    private readonly Action<WorkflowEvaluation> _callback;

    /// <param name="baseArea">The area evaluated, Y counting from the first of the frames.</param>
    /// <param name="frameNumber">The frame number of the first of the frames.</param>
    public EvaluateJob(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, long frameNumber, Action<WorkflowEvaluation> callback)
    {
        _framesAndRefs = framesAndRefs;
        _baseArea = baseArea;
        _frameNumber = frameNumber;
        _callback = callback;
    }

    public void DoJob(Resolution resolution, WorkflowInfo workflowInfo)
    {
        var evaluation = new WorkflowEvaluation(workflowInfo.AnalyseTree.Root, resolution, workflowInfo);
        Analyse(evaluation, _framesAndRefs, _baseArea, _frameNumber);
        _callback(evaluation);
    }

    protected virtual void Analyse(WorkflowEvaluation evaluation, RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, long frameNumber)
    {
        evaluation.Analyse(framesAndRefs, frameNumber, baseArea);
    }

    /// <summary>
    /// The measurement itself (its root sample) after the jobs of its objects: they evaluated
    /// the objects, which the callback attaches.
    /// </summary>
    public class EvaluateJobRoot : EvaluateJob
    {
        public EvaluateJobRoot(RtFramesAndRefs framesAndRefs, SpatialRectangleObject baseArea, Action<WorkflowEvaluation> callback)
            : base(framesAndRefs, baseArea, 0, callback)
        {
        }

        protected override void Analyse(WorkflowEvaluation evaluation, RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, long frameNumber)
        {
            evaluation.AnalyseRoot(framesAndRefs, baseArea);
        }
    }
}
