/*
 * Evaluates a user-written formula on each sample's average spectrum and returns the one result.
 * Init parses the expression text and binds its band variables to the camera's band names. Perform
 * then copies each referenced band's value from the average profile into the parser's variable
 * node and evaluates the formula. AddObjectModes asks for averages so that the profile is there;
 * when a sample has none, the result is null.
 */
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Polynom;

namespace Jallavia.Breeze.Api.RealTime.Descriptor;

/// <summary>
/// A formula over the bands of the sample's average profile, each band written as B and its
/// name, e.g. (B800-B670)/(B800+B670).
/// </summary>
public class BandMathDescriptor : AbstractDescriptor
{
    private readonly TextParameter _expressionParameter;
    /// <summary>
    /// Parsed once in Init and reused for every sample; Evaluate writes into its nodes, so every
    /// call on one instance shares them.
    /// </summary>
    private readonly BandExpression _expression = new();

    public BandMathDescriptor(AbstractDescriptorInfo info) : base(info)
    {
        AddParameter(_expressionParameter = new TextParameter("expression", ""));
        AddOutput("value");
    }

    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        _expression.Set(_expressionParameter.ValueStr);
        // The empty id list matches IdArray, so only band names become variables of the formula.
        _expression.PrepareVariables(workflowInfo.CameraId, node, BandNames, [], true);
    }

    public override void AddObjectModes(ISet<ObjectMode> modes, int index)
    {
        modes.Add(ObjectMode.Averages);
    }

    public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        var profile = sample.SamplePath.GetAverageProfile();
        // Null rather than NaN marks a sample that has no average profile.
        return profile == null ? null : [_expression.Evaluate(profile)];
    }

    private sealed class BandExpression : Expression<float>
    {
        protected internal override RtPolyNode[] IdArray() => [];

        /// <summary>
        /// A pixel is inside where the formula is true (not zero).
        /// </summary>
        public override bool Inside(float value, int p) => value != 0;

        public float Evaluate(float[] profile)
        {
            foreach (var bandNode in BandList)
            {
                // Band is an index into the profile, so a variable B800 bound to band 42 reads
                // profile[42].
                bandNode.Node.Num = profile[bandNode.Band];
            }
            return Parser.Evaluate();
        }
    }

    public class BandMathDescriptorInfo : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new BandMathDescriptor(this);
        public override string Name => "BandMath";
    }
}
