/*
 * Counts the sample's direct children whose classification value equals the class chosen through
 * the base parameters, and returns that count as the single "count" output.
 */
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor;

/// <summary>
/// The number of child samples that the classification descriptor "id" put in the chosen class.
/// </summary>
public class CountEntryByClassDescriptor : AbstractByClassDescriptor
{
    public CountEntryByClassDescriptor(AbstractDescriptorInfo info) : base(info)
    {
        AddOutput("count");
    }

    public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        // Unlike the area variant, children without a spatial object are counted too. When no
        // class was resolved, the index is -1.
        var count = sample.ChildList.Count(InClass);
        return [count];
    }

    public class CountEntryByClassDescriptorInfo : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new CountEntryByClassDescriptor(this);
        public override string Name => "CountEntryByClass";
    }
}
