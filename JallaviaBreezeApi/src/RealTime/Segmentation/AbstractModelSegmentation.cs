using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;

namespace Jallavia.Breeze.Api.RealTime.Segmentation;

/// <summary>
/// A segmentation on the output of the analyse chosen in its "analyse" parameter.
/// </summary>
public abstract class AbstractModelSegmentation : AbstractHolderSegmentation
{
    private readonly AnalyseParameter _analyseParameter;

    protected AbstractModelSegmentation(AbstractSegmentationInfo info) : base(info, 50)
    {
        AddParameter(_analyseParameter = new AnalyseParameter("analyse", ModelTypes));
    }

    /// <summary>
    /// The kinds of analyse the segmentation can use.
    /// </summary>
    public abstract IList<Analyse.ModelType> ModelTypes { get; }

    public override Analyse Analyse => _analyseParameter.Analyse;
}
