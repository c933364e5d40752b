using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Descriptor.Summary;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor;

/// <summary>
/// The summed area (pixels times resolution squared) of the child samples that the classification
/// descriptor "id" put in the chosen class; with percent, as a share of the sample's own area.
/// </summary>
public class AreaByClassDescriptor : AbstractDescriptor
{
    private readonly IdParameter _idParameter;
    private readonly ClassParameter _classParameter;
    private readonly BoolParameter _percentParameter;
    private int _classIndex = -1;

    public AreaByClassDescriptor(AbstractDescriptorInfo info) : base(info)
    {
        AddParameter(_idParameter = new IdParameter("id"));
        AddParameter(_classParameter = new ClassParameter("class", "", _idParameter));
        AddParameter(_percentParameter = new BoolParameter("percent"));
        AddOutput("value");
    }

    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        // The classifier is a descriptor of the child objects, below a sibling segmentation.
        var classifier = node.Parent!.GetDescriptorNodes(false, true).FirstOrDefault(d => d.Id == _idParameter.Id);
        _classIndex = _classParameter.GetCatClass(classifier?.Factor as CategoryFactor)?.ValueIdx ?? -1;
    }

    public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        float area = 0;
        foreach (var child in sample.ChildList)
        {
            var childObject = child.SpatialObject;
            if (childObject != null && (int)child.DescriptorHolder[_idParameter.Id] == _classIndex)
            {
                area += childObject.Count * childObject.Resolution * childObject.Resolution;
            }
        }
        if (_percentParameter.ValueBool && spatialObject != null && spatialObject.Count > 0)
        {
            area = 100 * area / (spatialObject.Count * spatialObject.Resolution * spatialObject.Resolution);
        }
        return [area];
    }

    public class AreaByClassDescriptorInfo : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new AreaByClassDescriptor(this);
        public override string Name => "AreaByClass";
    }
}
