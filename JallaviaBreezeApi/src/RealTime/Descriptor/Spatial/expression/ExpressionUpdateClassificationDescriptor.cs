/*
 * Recomputes the class of an existing classification descriptor with a category expression and, by
 * default, writes it back over that descriptor's value. The id parameter names the target node.
 * Init reads the target's id, analysis and category factor, and configures the expression with
 * them and with model weights when available. Perform fetches model frames for that analysis,
 * evaluates the expression and stores the class index. Init must run before Perform, since the
 * target id and analysis are set there.
 */
using System.Collections.Generic;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Model;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Descriptor.Summary;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Polynom;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Spatial.expression;

public sealed class ExpressionUpdateClassificationDescriptor : AbstractDescriptor, IExpressionDescriptor
{
    private readonly IdParameter _idParameter;
    private readonly TransformationParameter _transformationParameter = new();
    private readonly BoolParameter _replaceParameter;

    private string _replaceId;
    private Analyse _analyse;
    private CategoryFactor _factor;
    /// <summary>
    /// Reused between calls, because ModelFrameArray is given the previous array each time.
    /// </summary>
    private RtModelFrame[] _modelFrames;

    public ExpressionUpdateClassificationDescriptor(AbstractDescriptorInfo info) : base(info)
    {
        AddParameter(_idParameter = new IdParameter("id"));
        AddParameter(Expression = new CategoryExpressionParameter(_transformationParameter, _idParameter));
        AddParameter(_transformationParameter);
        AddParameter(_replaceParameter = new BoolParameter("replace", true));
        AddOutput("value");
    }

    public override Factor Factor(int index)
    {
        // Resolved from Node on every call; the result is null when the id parameter does not lead
        // to a node.
        var idNode = _idParameter.GetNode(Node);
        return (CategoryFactor) idNode?.Factor;
    }

    public IdParameter IdParameter => _idParameter;
    public CategoryExpressionParameter Expression { get; }
    public override CategoryFactor GetExtraClasses()
    {
        return Expression.GetExtraClasses(((CategoryFactor)Factor(0)));
    }

    public List<RtPolyNode> GetVariables()
    {
        return Expression.GetVariables();
    }

    public class ExpressionUpdateClassificationDescriptorInfo : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new ExpressionUpdateClassificationDescriptor(this);
        }

        public override string Name => "ExpressionUpdateClassification";
    }

    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node,
        RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        var descriptorTreeNode = _idParameter.GetNodeOrThrow(node);
        _replaceId = descriptorTreeNode.Id;
        _analyse = descriptorTreeNode.Analyse;
        _factor = (CategoryFactor)descriptorTreeNode.Factor;
        Expression.Configure(_factor, descriptorTreeNode, GetWeights(descriptorTreeNode));
        IncIdxArray = Expression.PrepareVariables(workflowInfo.CameraId, node, workflowInfo.BandNames).ToArray();
    }

    public static float[] GetWeights(FunctionTreeNode node)
    {
        // Weights are returned only for a PlsPredClassificationDescriptor whose Type.Object is
        // false; any other node yields null, which Init passes on to Configure.
        if (node is DescriptorTreeNode { Function: PlsPredClassificationDescriptor model } && !model.Type.Object)
        {
            // use the weights, if this is a plspredclass model and not a spatial model
            return model.Weights;
        }

        return null;
    }

    public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        _modelFrames = framesAndRefs.Frames.ModelFrameArray(_analyse, _modelFrames);
        var cat = Expression.GetCatClassIndex(sample, _modelFrames);
        if (_replaceParameter.ValueBool)
        {
            // With replace on, the target descriptor's value in this sample is overwritten, so
            // descriptors read afterwards from this sample see the new class.
            sample.DescriptorHolder[_replaceId] = cat;
        }
        return new[] { cat };
    }

    public override bool ChildDescriptorsAreInput()
    {
        return true;
    }

    public override bool HasResult(int index)
    {
        // When replacing, this descriptor reports no result of its own; its value is stored only
        // under the target id.
        return !_replaceParameter.ValueBool;
    }

    public override void AddObjectModes(ISet<ObjectMode> modes, int index)
    {
        modes.Add(ObjectMode.Radius);
        SpatialDescriptor.AddModes(modes, Expression.GetUnits());
    }
}
