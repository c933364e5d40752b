/*
 * Reports the average, trimmed min and max, and standard deviation of one spatial object's pixel
 * values, read from one band of the reference or raw frames. The band parameter defaults to 1 and
 * is copied into _index during Init, so Init has to run before Perform. Perform then passes the
 * frame list and that index to the shared statistics routine in PlsPredSpatialDescriptor, which
 * returns its four values in the order the outputs are declared here.
 */
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Descriptor.Spatial;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Spatial;

public sealed class PixelStatisticsDescriptor : AbstractDescriptor
{
    private readonly NumberParameter _bandParameter;
    /// <summary>
    /// Band row index used by Perform; it stays 0 until Init has run.
    /// </summary>
    private int _index;

    public PixelStatisticsDescriptor(AbstractDescriptorInfo info) : base(info)
    {
        AddParameter(_bandParameter = new NumberParameter("band", 1));
        // These names follow the order of the array returned by CalculateStatistics: average, min,
        // max, std.
        AddOutput("average");
        AddOutput("min");
        AddOutput("max");
        AddOutput("std");
    }

    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        // The band is read once at Init; later parameter changes take effect on the next Init.
        _index = _bandParameter.GetValueInt();
    }

    public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        // Uses reference frames when present, otherwise raw frames; band selects the row inside
        // each frame.
        var list = framesAndRefs.Frames.ReferenceOrRawFrameList();
        return PlsPredSpatialDescriptor.CalculateStatistics(spatialObject, list, _index);
    }

    public class PixelStatisticsDescriptorInfo : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new PixelStatisticsDescriptor(this);
        }

        public override string Name => "PixelStatistics";
    }
}
