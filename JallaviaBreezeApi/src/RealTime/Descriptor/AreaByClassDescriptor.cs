using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor;

/// <summary>
/// The summed area (pixels times resolution squared) of the child samples that the classification
/// descriptor "id" put in the chosen class; with percent, as a share of the sample's own area.
/// </summary>
public class AreaByClassDescriptor : AbstractByClassDescriptor
{
    private readonly BoolParameter _percentParameter;

    public AreaByClassDescriptor(AbstractDescriptorInfo info) : base(info)
    {
        AddParameter(_percentParameter = new BoolParameter("percent"));
        AddOutput("value");
    }

    public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        float area = 0;
        foreach (var child in sample.ChildList)
        {
            var childObject = child.SpatialObject;
            if (childObject != null && InClass(child))
            {
                area += childObject.Count * childObject.Resolution * childObject.Resolution;
            }
        }
        if (_percentParameter.ValueBool && spatialObject != null && spatialObject.Count > 0)
        {
            area = 100 * area / (spatialObject.Count * spatialObject.Resolution * spatialObject.Resolution);
        }
        return [area];
    }

    public class AreaByClassDescriptorInfo : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new AreaByClassDescriptor(this);
        public override string Name => "AreaByClass";
    }
}
