/*
 * Only declares clustering as its model type; all other behaviour comes from PlsPredDescriptor.
 */
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Model;

/// <summary>
/// The cluster a clustering model assigns to the sample's averaged profile.
/// </summary>
public sealed class ClusterClassificationDescriptor : PlsPredDescriptor
{
    public ClusterClassificationDescriptor(AbstractDescriptorInfo info) : base(info)
    {
    }

    public override Entry.Analyses.Analyse.ModelType ModelType => Entry.Analyses.Analyse.ModelType.Clustering;

    public class ClusterClassificationDescriptorInfo : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new ClusterClassificationDescriptor(this);
        public override string Name => "ClusterClassification";
    }
}
