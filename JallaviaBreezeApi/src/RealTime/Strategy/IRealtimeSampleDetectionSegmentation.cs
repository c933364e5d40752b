using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Frames;

namespace Jallavia.Breeze.Api.RealTime.Strategy;

/// <summary>
/// A segmentation that can tell line by line where samples are, so objects can be cut out of the
/// running scan.
/// </summary>
public interface IRealtimeSampleDetectionSegmentation
{
    /// <summary>
    /// Objects with fewer pixels are dropped.
    /// </summary>
    int MinArea { get; }

    /// <summary>
    /// Lines taken beyond an object's end.
    /// </summary>
    int Overlap { get; }

    void PixelCountWithSampleInLine(RtFrameStack frameStack, SampleInLine line);

    /// <summary>
    /// An instance for one more thread; one that keeps no state per line returns itself.
    /// </summary>
    IRealtimeSampleDetectionSegmentation CreateCloneForThreadSafety(WorkflowInfo workflowInfo, FunctionTreeNode node);
}
