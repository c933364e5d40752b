/*
 * Passes the whole base area through unchanged when the current measurement belongs to the group
 * named by the group parameter, and returns an empty list otherwise. Init stores the parameter
 * text, so it must run before Perform.
 */
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Segmentation;

public class GroupSegmentation : AbstractSegmentation
{
    public class GroupSegmentationInfo : AbstractSegmentationInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new GroupSegmentation(this);
        }

        public override string Name
        {
            get
            {
                return "GroupSegmentation";
            }
        }
    }

    public GroupSegmentation(AbstractSegmentationInfo info)
        : base(info)
    {
        AddParameter(new TextParameter("group", "Group"));
        AddOutput("value");
    }

    private string groupParameter;

    public override void Init(RtWorkflow rtWorkflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(rtWorkflow, workflowInfo, node, holder);
        groupParameter = GetParameterByName("group").ValueStr;
    }

    public override SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, string segmentationId)
    {
        SpatialObjectList result = new(System.Array.Empty<ISpatialObject>());
        var measurement = framesAndRefs.Measurement;
        var nodeGroup = measurement?.Group;
        // A missing measurement or group gives an empty result rather than an error.
        if (nodeGroup != null)
        {
            // Compares with string.Equals, so the match is exact and case-sensitive.
            if (groupParameter.Equals(nodeGroup.Name))
                result.Add(baseArea);
        }
        return result;
    }
}
