using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;

namespace Jallavia.Breeze.Api.RealTime.Segmentation;

/// <summary>
/// Makes every segmentation sit in the tree as a SegmentationNode of type Segmentation.
/// </summary>
public abstract class AbstractSegmentationInfo : AbstractBreezeFunctionInfo
{
    public override FunctionTreeNode CreateNode()
    {
        return new SegmentationNode();
    }

    public override FunctionType Type()
    {
        return FunctionType.Segmentation;
    }
}
