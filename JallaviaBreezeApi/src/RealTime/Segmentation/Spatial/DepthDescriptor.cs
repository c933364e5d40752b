using Jallavia.Breeze.Api.Entry.Measurements;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor;
using Jallavia.Breeze.Api.RealTime.Descriptor.Spatial;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;

/// <summary>
/// The depth in metres of the object's first and last line: the measurement's logged start depth
/// (in lines) plus the line, times the pixel size.
/// </summary>
public class DepthDescriptor : AbstractDescriptor
{
    public DepthDescriptor(AbstractDescriptorInfo info) : base(info)
    {
        AddOutput("from");
        AddOutput("to");
    }

    public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        var box = spatialObject.BoundingBox;
        var measurement = framesAndRefs.Measurement;
        return [(float)Depth(measurement, box.Y, spatialObject.Resolution), (float)Depth(measurement, box.Y + box.Height, spatialObject.Resolution)];
    }

    /// <summary>
    /// The depth in metres of a line of the measurement with the given pixel size (in the
    /// workflow's unit).
    /// </summary>
    public static double Depth(Measurement measurement, int line, float resolution)
    {
        var startLine = measurement.Properties.GetPropertyNumber("logging/startDepth", 0);
        var siFactor = SpatialDescriptor.GetSiFactor(measurement.Workflow.DefaultUnit, measurement.CoreReg?.Version ?? 1);
        return (startLine + line) * resolution * siFactor;
    }

    public class DepthDescriptorInfo : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new DepthDescriptor(this);
        public override string Name => "DepthDescriptor";
    }
}
