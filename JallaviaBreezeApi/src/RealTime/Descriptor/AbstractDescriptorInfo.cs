using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;

namespace Jallavia.Breeze.Api.RealTime.Descriptor;

/// <summary>
/// Makes every descriptor sit in the tree as a DescriptorTreeNode of type Descriptor.
/// </summary>
public abstract class AbstractDescriptorInfo : AbstractBreezeFunctionInfo
{
    public override FunctionTreeNode CreateNode()
    {
        return new DescriptorTreeNode();
    }

    public override FunctionType Type()
    {
        return FunctionType.Descriptor;
    }
}
