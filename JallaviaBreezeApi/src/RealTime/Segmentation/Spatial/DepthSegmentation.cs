/*
 * Reads both bounds once per call and passes a per-pixel test to SingleObjectOf. The depth comes
 * only from y and the resolution, so each line of the base area is either wholly in or wholly out.
 */
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;

/// <summary>
/// One object from the base area's lines whose depth (see DepthDescriptor) lies in ["from", "to")
/// metres.
/// </summary>
public class DepthSegmentation : AbstractSegmentation
{
    private readonly NumberParameter _fromParameter;
    private readonly NumberParameter _toParameter;

    public DepthSegmentation(AbstractSegmentationInfo info) : base(info)
    {
        AddParameter(_fromParameter = new NumberParameter("from", 0));
        AddParameter(_toParameter = new NumberParameter("to", 1));
        AddOutput("value");
    }

    public override SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, string segmentationId)
    {
        // With from at or above to, no depth passes the test: from 1 and to 1 selects nothing,
        // while from 0 and to 1 takes depth 0 but not depth 1.
        double from = _fromParameter.GetValue(), to = _toParameter.GetValue();
        return SingleObjectOf(baseArea, (x, y) =>
        {
            var depth = DepthDescriptor.Depth(framesAndRefs.Measurement, y, baseArea.Resolution);
            return depth >= from && depth < to;
        });
    }

    public class DepthSegmentationInfo : AbstractSegmentationInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new DepthSegmentation(this);
        public override string Name => "DepthSegmentation";
    }
}
