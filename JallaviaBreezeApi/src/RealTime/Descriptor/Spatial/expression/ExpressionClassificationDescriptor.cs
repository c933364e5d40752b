/*
 * Classifies a sample by evaluating a category expression over its inputs. The analysis parameter
 * supplies the category factor. Init configures the expression with that factor and prepares its
 * variables for the workflow's camera and bands. Perform returns the class index the expression
 * yields, and the extra classes, variables and spatial object modes all come from the same
 * expression.
 */
using System.Collections.Generic;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Polynom;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Spatial.expression;

public class ExpressionClassificationDescriptor : AbstractDescriptor, IExpressionDescriptor
{
    private readonly AnalyseParameter _analyseParameter;
    /// <summary>
    /// Created in the field initializer, so it already exists when the constructor passes it to the
    /// expression parameter; it is registered after the expression.
    /// </summary>
    private readonly TransformationParameter _transformationParameter = new();

    public ExpressionClassificationDescriptor(AbstractDescriptorInfo info) : base(info)
    {
        AddParameter(_analyseParameter = new AnalyseParameter("analyse", null));
        AddParameter(Expression = new CategoryExpressionParameter(_transformationParameter, null));
        AddParameter(_transformationParameter);
        AddOutput("value");
    }

    public override Analyse Analyse => _analyseParameter.Analyse;

    public override Factor Factor(int index)
    {
        return Analyse.CategoryFactor;
    }

    public override bool CalculatePixel => false;

    public override CategoryFactor GetExtraClasses()
    {
        return Expression.GetExtraClasses(((CategoryFactor)Factor(0)));
    }

    public CategoryExpressionParameter Expression { get; }

    public class ExpressionClassificationDescriptorInfo : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction()
        {
            return new ExpressionClassificationDescriptor(this);
        }

        public override string Name => "ExpressionClassification";
    }

    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        // No target node or weights are given to the expression, and the prepared variable indexes
        // become IncIdxArray.
        Expression.Configure((CategoryFactor)Factor(0), null, null);
        IncIdxArray = Expression.PrepareVariables(workflowInfo.CameraId, node, workflowInfo.BandNames).ToArray();
    }

    public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        // No model frames are passed; the expression is evaluated from the sample alone.
        return new[] { Expression.GetCatClassIndex(sample, null) };
    }

    public override bool ChildDescriptorsAreInput()
    {
        return true;
    }

    public List<RtPolyNode> GetVariables()
    {
        return Expression.GetVariables();
    }

    public override void AddObjectModes(ISet<ObjectMode> modes, int index)
    {
        // Radius is always added; further modes depend on the units the expression uses.
        modes.Add(ObjectMode.Radius);
        SpatialDescriptor.AddModes(modes, Expression.GetUnits());
    }
}
