using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor;

/// <summary>
/// Base for functions that compute values for each sample, one per output.
/// Each call gets the node, sample, frames with references, and spatial object.
/// </summary>
public abstract class AbstractDescriptor : AbstractBreezeFunction
{
    public abstract float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject);

    protected AbstractDescriptor(AbstractBreezeFunctionInfo info) : base(info)
    {
    }

    /// <summary>
    /// True when the child descriptors are computed first and read as input by this descriptor.
    /// </summary>
    public virtual bool ChildDescriptorsAreInput()
    {
        return false;
    }
}
