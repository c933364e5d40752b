/*
 * Reports, for each sample, the mean over the object's pixels of an expression of the constrained
 * unmixer's per-pixel outputs. The setting object holds the unmixer configuration and supplies
 * Analyse. Init prepares the expression parameter against the camera and that setting. Perform
 * takes, for each pixel, the model frame stored under this holder's name for the pixel's row,
 * loads its rows into the expression's variable nodes in order, and sums the evaluated results.
 */
using Jallavia.Breeze.Api.Entry.Analyses;
using Sample = Jallavia.Breeze.Api.Entry.Samples.Sample;
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Segmentation;
using Jallavia.Breeze.Api.RealTime.Unmixing;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Descriptor;

/// <summary>
/// The mean over the object's pixels of an expression of the unmixer's outputs (end member
/// fractions, scatter terms, R2), as the unmixer segmentation uses them for its decision.
/// </summary>
public class ConstrainedSpectralUnmixerDescriptor : AbstractDescriptor, ConstrainedSpectralUnmixerSetting.IContrainedUnmixingInterface
{
    private readonly ConstrainedSpectralUnmixerSetting _setting;
    private readonly ConstrainedSpectralUnmixerSegmentation.UnxmixingExpressionParameter _expressionParameter;

    public ConstrainedSpectralUnmixerDescriptor(AbstractDescriptorInfo info) : base(info)
    {
        // Passes itself so that the setting can reach this descriptor through the unmixing
        // interface.
        _setting = new ConstrainedSpectralUnmixerSetting(this);
        AddParameter(_expressionParameter = new ConstrainedSpectralUnmixerSegmentation.UnxmixingExpressionParameter(true));
        AddOutput("value");
    }

    /// <summary>
    /// The getter ignores the base value and always asks the setting.
    /// </summary>
    public override Analyse Analyse { get => _setting.Analyse(); set => base.Analyse = value; }

    public ConstrainedSpectralUnmixerSetting GetSetting() => _setting;

    public override void Init(RtWorkflow workflow, WorkflowInfo workflowInfo, FunctionTreeNode node, RtModuleHolder holder)
    {
        base.Init(workflow, workflowInfo, node, holder);
        _expressionParameter.Prepare(workflowInfo.CameraId, _setting, node);
    }

    public override float[] Perform(DescriptorTreeNode node, Sample sample, RtFramesAndRefs framesAndRefs, ISpatialObject spatialObject)
    {
        var expression = _expressionParameter.ModelExpression;
        var frames = framesAndRefs.Frames;
        float sum = 0;
        spatialObject.ForEveryPixel((x, y) =>
        {
            var modelFrame = frames[y].ModelFrame(Holder.Name);
            for (var i = 0; i < modelFrame.Rows.Value; i++)
            {
                // Row i of the model frame feeds variable i, so the order of PolyNodes has to
                // match the order of the unmixer's outputs.
                expression.PolyNodes[i].Num = modelFrame[i, x];
            }
            sum += expression.Parser.Evaluate();
        });
        // A plain mean: pixel results 0.2, 0.4 and 0.9 give 1.5 / 3 = 0.5. With a Count of zero,
        // the float division gives NaN.
        return [sum / spatialObject.Count];
    }

    public class ConstrainedSpectralUnmixerDescriptorInfo : AbstractDescriptorInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new ConstrainedSpectralUnmixerDescriptor(this);
        public override string Name => "UnmixerDescriptor";
    }
}
