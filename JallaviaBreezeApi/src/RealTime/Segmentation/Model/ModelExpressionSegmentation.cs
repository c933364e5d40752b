/*
 * Init has to run before any pixel is tested: it makes one variable per property factor of the
 * chosen quantification analyse, then parses the "expression" text and prepares its variables for
 * the workflow's camera. For each pixel, Evaluate copies that pixel's value of every model output
 * into the matching variable and then evaluates the relation. The pixels where the relation holds
 * are the marked pixels that the base segmentation joins into objects.
 */
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Polynom;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Model;

/// <summary>
/// Keeps the pixels where a relation over the quantification model's outputs holds, each output
/// named by its property without spaces and upper-cased, e.g. PROTEIN>12.
/// </summary>
public class ModelExpressionSegmentation : AbstractModelSegmentation
{
    private readonly TextParameter _expressionParameter;
    private readonly PropertyExpression _expression = new();

    public ModelExpressionSegmentation(AbstractSegmentationInfo info) : base(info)
    {
        AddParameter(_expressionParameter = new TextParameter("expression", ""));
        AddOutput("value");
    }

    public override IList<Analyse.ModelType> ModelTypes => [Analyse.ModelType.Quantification];

    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        // The variables follow the order of Analyse.PropertyFactors, because Evaluate fills
        // variable i from row i of the model frame. This order must therefore match the order of
        // the model frame's rows.
        _expression.Properties = Analyse.PropertyFactors.Select(p => new RtPolyNode(StringHelper.VariableName(p.Name))).ToArray();
        // The properties are assigned before the text is set, because IdArray hands this same
        // array to the expression.
        _expression.Set(_expressionParameter.ValueStr);
        _expression.PrepareVariables(workflowInfo.CameraId, node, BandNames, [], true);
    }

    public override bool GetSegmentationValue(RtFrameStack frameStack, RtFrame mf, int i)
    {
        // mf is the frame from GetRealtimeFrame, by default the model output of Analyse, and i is
        // the pixel's column.
        return _expression.Evaluate(mf, i);
    }

    private sealed class PropertyExpression : Expression<float>
    {
        public RtPolyNode[] Properties = [];

        protected internal override RtPolyNode[] IdArray() => Properties;

        public override bool Inside(float value, int p) => value != 0;

        public bool Evaluate(RtFrame modelFrame, int p)
        {
            for (var i = 0; i < Properties.Length; i++)
            {
                // Row i is property i and p is the column. For example, with PROTEIN and FAT,
                // pixel 5 sets PROTEIN to modelFrame[0, 5] and FAT to modelFrame[1, 5].
                Properties[i].Num = modelFrame[i, p];
            }
            return Parser.EvaluateRelation();
        }
    }

    public class ModelExpressionSegmentationInfo : AbstractSegmentationInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new ModelExpressionSegmentation(this);
        public override string Name => "ModelExpressionSegmentation";
    }
}
