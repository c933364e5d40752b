/*
 * Runs the intensity segmentation it extends and then filters the objects that segmentation
 * returns by the "ratio" parameter. Init adds the Radius mode to the modes the objects are
 * analysed with, so it must run before Perform.
 */
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Segmentation;

/// <summary>
/// Finds nematodes: the objects of an intensity segmentation that are slender, i.e. whose short
/// axis is at most "ratio" times their long axis.
/// </summary>
public class NematodeSegmentation : IntensitySegmentation
{
    private readonly NumberParameter _ratioParameter;

    public NematodeSegmentation(AbstractSegmentationInfo info) : base(info)
    {
        AddParameter(_ratioParameter = new NumberParameter("ratio", 0.3));
    }

    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        // The mode is added after base.Init, into the same ObjectModes that the base segmentation
        // uses when it analyses the objects it finds.
        ObjectModes.Add(ObjectMode.Radius);
    }

    public override SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, string segmentationId)
    {
        // The ratio is read once per call. With ratio 0.3, an object of Regularity 0.25 is kept
        // and one of 0.4 is dropped.
        var ratio = _ratioParameter.GetValueFloat();
        // Objects that are not an IdentifiedObject are dropped as well.
        return new SpatialObjectList(base.Perform(framesAndRefs, baseArea, segmentationId)
            .Where(o => o is IdentifiedObject identified && identified.Regularity <= ratio));
    }

    public class NematodeSegmentationInfo : AbstractSegmentationInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new NematodeSegmentation(this);
        public override string Name => "NematodeSegmentation";
    }
}
