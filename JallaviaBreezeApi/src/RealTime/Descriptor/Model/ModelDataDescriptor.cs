/*
 * Runs the chosen quantification model on a frame built from the sample's average profile and
 * returns one chosen entry of the model's raw output. The index parameter selects the entry, and
 * the value is written into the Result array that is reused for every sample.
 */
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Model;

/// <summary>
/// One raw output of the model on the sample's averaged profile: entry "index" of what the model
/// gives, whichever factor it belongs to.
/// </summary>
public sealed class ModelDataDescriptor : PlsPredDescriptor
{
    private readonly NumberParameter _indexParameter;

    public ModelDataDescriptor(AbstractDescriptorInfo info) : base(info)
    {
        AddParameter(_indexParameter = new NumberParameter("index", 0));
    }

    public override Entry.Analyses.Analyse.ModelType ModelType => Entry.Analyses.Analyse.ModelType.Quantification;

    public override float[] Perform(DescriptorTreeNode node, Entry.Samples.Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        var frame = sample.SamplePath.CreateRtFrameFromProfile(BandNames);
        var output = ModelHolder!.ApplyAndReturnOutsideOfHolderHierarchy(frame);
        // For index 2 and outputs [1.1, 0.4, 7.0], this returns 7.0. Because Result is reused, a
        // caller that keeps the returned array sees it change on the next sample.
        Result[0] = output[_indexParameter.ValueInt];
        return Result;
    }

    public class ModelDataDescriptorInfo : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new ModelDataDescriptor(this);
        public override string Name => "ModelData";
    }
}
