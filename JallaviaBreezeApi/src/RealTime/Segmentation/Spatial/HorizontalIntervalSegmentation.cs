using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;

/// <summary>
/// One object per column interval: the pixels of the base area whose x lies in [start, end).
/// The intervals are given as "start;end;start;end...".
/// </summary>
public class HorizontalIntervalSegmentation : AbstractSegmentation
{
    private readonly TextParameter _intervalsParameter;

    public HorizontalIntervalSegmentation(AbstractSegmentationInfo info) : base(info)
    {
        AddParameter(_intervalsParameter = new TextParameter("intervals", ""));
        AddOutput("value");
    }

    /// <summary>
    /// The intervals as [start, end) column pairs, read in Init.
    /// </summary>
    public int[][] Intervals { get; private set; } = [];

    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        var values = _intervalsParameter.Values;
        Intervals = Enumerable.Range(0, values.Length / 2)
            .Select(i => new[] { (int)values[2 * i], (int)values[2 * i + 1] }).ToArray();
    }

    public override SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, string segmentationId)
    {
        var objectList = new SpatialObjectList();
        foreach (var interval in Intervals)
        {
            if (ObjectOf(baseArea, (x, _) => x >= interval[0] && x < interval[1]) is { } obj) objectList.Add(obj);
        }
        return objectList;
    }

    public class HorizontalIntervalSegmentationInfo : AbstractSegmentationInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new HorizontalIntervalSegmentation(this);
        public override string Name => "HorizontalIntervalSegmentation";
    }
}
