using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;

namespace Jallavia.Breeze.Api.RealTime.Descriptor;

/// <summary>
/// Base for descriptors that report a factor of a model analysis: the analysis (of the descriptor's
/// ModelType) and its factor are parameters, cached on Init for the per-sample calls.
/// </summary>
public abstract class AbstractModelDescriptor : AbstractDescriptor
{
    private readonly AnalyseParameter _analyseParameter;
    private readonly AnalyseFactorParameter _factorParameter;

    protected AbstractModelDescriptor(AbstractBreezeFunctionInfo info) : base(info)
    {
        AddParameter(_analyseParameter = new AnalyseParameter("analyse", [ModelType]));
        AddParameter(_factorParameter = new AnalyseFactorParameter("factor", this));
    }

    public abstract Analyse.ModelType ModelType { get; }

    /// <summary>
    /// True when the descriptor reads the model on the sample's average profile.
    /// </summary>
    public virtual bool Average => true;

    public override Analyse Analyse => _analyseParameter.Analyse!;

    public Analyse? CachedAnalyse { get; private set; }

    public Factor? CachedFactor { get; private set; }

    /// <summary>
    /// One value per output, reused for every sample.
    /// </summary>
    public float[] Result { get; private set; } = [];

    public override Factor Factor(int index)
    {
        return _factorParameter.Factor!;
    }

    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        CachedAnalyse = Analyse;
        CachedFactor = Factor(0);
        Result = new float[Outputs.Count];
    }
}
