using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;

namespace Jallavia.Breeze.Api.Entry.Tree.AnalysisTree
{
    /// <summary>
    /// The port under a segmentation that the objects it found hang under; the nodes below it
    /// work on those objects. It shows as "Objects of" its segmentation.
    /// </summary>
    public sealed class DefaultSegmentationPort : AbstractBreezeFunction
    {
        public DefaultSegmentationPort(AbstractBreezeFunctionInfo info) : base(info)
        {
        }

        public override string GetNodeString(FunctionTreeNode node, int index, bool simple)
        {
            return node.Parent is SegmentationNode segmentation ? "Objects of " + segmentation.GetNodeString(simple) : Name;
        }

        public class DefaultSegmentationPortInfo : AbstractBreezeFunctionInfo
        {
            public override AbstractBreezeFunction CreateFunction() => new DefaultSegmentationPort(this);

            public override string Name => "DefaultSegmentationPort";

            public override FunctionTreeNode CreateNode() => new FunctionTreeNode();

            public override FunctionType Type() => FunctionType.Segmentation;
        }
    }
}
