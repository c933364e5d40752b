using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Descriptor.Summary;
using Jallavia.Breeze.Api.RealTime.Holder;

namespace Jallavia.Breeze.Api.RealTime.Descriptor;

/// <summary>
/// A summary over the child samples that the classification descriptor "id" put in the chosen
/// class.
/// </summary>
public abstract class AbstractByClassDescriptor : AbstractDescriptor
{
    private readonly IdParameter _idParameter;
    private readonly ClassParameter _classParameter;
    private int _classIndex = -1;

    protected AbstractByClassDescriptor(AbstractDescriptorInfo info) : base(info)
    {
        AddParameter(_idParameter = new IdParameter("id"));
        AddParameter(_classParameter = new ClassParameter("class", "", _idParameter));
    }

    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        // The classifier is a descriptor of the child objects, below a sibling segmentation.
        var classifier = node.Parent!.GetDescriptorNodes(false, true).FirstOrDefault(d => d.Id == _idParameter.Id);
        _classIndex = _classParameter.GetCatClass(classifier?.Factor as CategoryFactor)?.ValueIdx ?? -1;
    }

    protected bool InClass(Sample child) => (int)child.DescriptorHolder[_idParameter.Id] == _classIndex;
}
