/*
 * Picks which of several absorption features is deepest in a sample's average spectrum. Init turns
 * the flat list of wavelength bounds into band index ranges, two values at a time, using
 * MwlDescriptor.BandRange. Perform runs MwlDescriptor's continuum-removed deepest-point search
 * over each range and keeps the largest depth. Both outputs come from that same winning feature.
 */
using Jallavia.Breeze.Api.Entry.Samples;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor;

/// <summary>
/// Of the mineral absorption features given as "from;to;from;to..." (nm), the one that is deepest
/// in the sample's average profile after continuum removal: its index (0 for the first pair) and
/// depth.
/// </summary>
public class DominantMineralDescriptor : AbstractDescriptor
{
    private readonly TextParameter _featuresParameter;
    private (int First, int Last)[] _features = [];

    public DominantMineralDescriptor(AbstractDescriptorInfo info) : base(info)
    {
        AddParameter(_featuresParameter = new TextParameter("features", ""));
        AddOutput("mineral");
        AddOutput("depth");
    }

    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        var wavelengths = BandNames.ToFloatArray();
        var values = _featuresParameter.Values;
        // An odd trailing value is dropped, so 2150;2250;2300 gives one range. A pair that covers
        // no band makes BandRange throw during Init.
        _features = Enumerable.Range(0, values.Length / 2)
            .Select(i => MwlDescriptor.BandRange(wavelengths, values[2 * i], values[2 * i + 1])).ToArray();
    }

    public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        var profile = sample.SamplePath.GetAverageProfile();
        if (profile == null || _features.Length == 0)
        {
            // Null when the sample has no profile or when no feature is configured.
            return null;
        }
        int mineral = 0;
        // Any real depth beats MinValue, so the first feature with a real depth takes the lead.
        float depth = float.MinValue;
        for (var i = 0; i < _features.Length; i++)
        {
            var featureDepth = MwlDescriptor.DeepestPoint(profile, _features[i].First, _features[i].Last).Depth;
            // Strict greater-than keeps the earlier feature on a tie, so depths 0.1, 0.3, 0.3 give
            // mineral 1.
            if (featureDepth > depth)
            {
                depth = featureDepth;
                mineral = i;
            }
        }
        // The feature index is returned as a float in the first output.
        return [mineral, depth];
    }

    public class DominantMineralDescriptorInfo : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new DominantMineralDescriptor(this);
        public override string Name => "DominantMineral";
    }
}
