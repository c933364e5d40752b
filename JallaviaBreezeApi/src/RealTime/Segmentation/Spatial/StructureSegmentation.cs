using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Frames;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;

/// <summary>
/// Keeps the structured pixels: those whose mean intensity differs from the mean of their two
/// neighbours in the line by between "min" and "max"; smooth regions drop out.
/// </summary>
public class StructureSegmentation : IntensitySegmentation
{
    public StructureSegmentation(AbstractSegmentationInfo info) : base(info)
    {
    }

    protected override float Value(RtFrame frame, int i)
    {
        var last = frame.Columns!.Value - 1;
        var left = base.Value(frame, Math.Max(i - 1, 0));
        var right = base.Value(frame, Math.Min(i + 1, last));
        return Math.Abs(base.Value(frame, i) - (left + right) / 2);
    }

    public class StructureSegmentationInfo : AbstractSegmentationInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new StructureSegmentation(this);
        public override string Name => "StructureSegmentation";
    }
}
