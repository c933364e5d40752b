using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Segmentation;

/// <summary>
/// Passes the base area on as one object for the camera it names, so the nodes below it run only
/// in the workflow of that camera; for other cameras the node is not supported.
/// </summary>
public class CameraSegmentation : AbstractSegmentation
{
    private readonly NumberParameter _cameraParameter;

    public CameraSegmentation(AbstractSegmentationInfo info) : base(info)
    {
        AddParameter(_cameraParameter = new NumberParameter("camera", 0));
        AddOutput("value");
    }

    public bool Support(WorkflowInfo workflowInfo) => workflowInfo.CameraId == _cameraParameter.ValueInt;

    public override SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, string segmentationId)
    {
        return new SpatialObjectList([baseArea]);
    }

    public class CameraSegmentationInfo : AbstractSegmentationInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new CameraSegmentation(this);
        public override string Name => "CameraSegmentation";
    }
}
