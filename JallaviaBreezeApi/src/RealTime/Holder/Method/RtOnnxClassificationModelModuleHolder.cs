/*
 * Runs an imported ONNX classifier on pixels by handing all per-block work to an RtOnnxOperation.
 * That operation is built from the forward pretreatment modules, the segmentations and the block
 * sizes. On each new frame, the operation is told about the new line before the base pools the
 * frame, and clean-up releases the base resources before the operation. CutOffLow exposes the
 * operation's confidence level as a culture-independent string.
 */
using System.Globalization;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;
using Frame = Jallavia.Breeze.Api.Frames.Frame;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method;

/// <summary>
/// Classification (or sample) holder running an imported ONNX model ("Base" module) on the
/// pretreated pixels inside the samples; pixels below the confidence level get class 0.
/// </summary>
public class RtOnnxClassificationModelModuleHolder : RtClassificationModelModuleHolder
{
    private readonly RtOnnxOperation _onnxOperation;

    public RtOnnxClassificationModelModuleHolder(Analyse analyse, RtModelParameters modelParameter,
        BandCount frameRows, LineWidth frameColumns, BandNames rowsBandNames, int blocks,
        SegmentationList segmentations, bool? useHardwareAcceleration, int numberOfThreads,
        OnnxRtModule.ModelType modelType)
        : base(analyse, modelParameter, frameRows, frameColumns, rowsBandNames, blocks, segmentations)
    {
        // The modules must be in the list before the operation is built, because the list is
        // passed to it.
        RtModelHolderHelper.AddModulesFromSetupList(modelParameter.Model.Forward, PreProcessingModules, blocks);
        // A null useHardwareAcceleration becomes false.
        _onnxOperation = new RtOnnxOperation(segmentations, modelParameter, PreProcessingModules,
            _preProcessingFrame.MaxBlockColumns, IncIdxArray.Length, numberOfThreads,
            useHardwareAcceleration.GetValueOrDefault(), modelType);
        RealtimeVariables.Add(new RtCategoryVariable(this, analyse.CategoryFactor!));
    }

    protected internal override IList<string> CreateBandNamesFromVariableNames(Analyse analyse,
        RtModelParameters modelParameter) => modelParameter.Models.Select(m => m.Name).ToList();

    /// <summary>
    /// Round-trips the confidence level as text in the invariant culture. Setting "0.5" stores 0.5
    /// and reads back as "0.5" on any machine.
    /// </summary>
    public string CutOffLow
    {
        get => _onnxOperation.ConfidenceLevel.ToString(CultureInfo.InvariantCulture);
        set => _onnxOperation.ConfidenceLevel = value.ToNumberFloat();
    }

    public override void PoolNewFrame(RtFrameStack frameStack, Frame frame, int chunk, int blocks)
    {
        // Called before the base pools the frame.
        _onnxOperation.NewLine(frameStack, chunk);
        base.PoolNewFrame(frameStack, frame, chunk, blocks);
    }

    protected internal override void ApplyLocal(RtFrame preProcessingFrame, RtModelFrame resultFrame,
        BlockInfo blockInfo)
    {
        // No pretreatment loop runs here, because the modules were handed to the operation at
        // construction.
        _onnxOperation.Apply(preProcessingFrame, resultFrame, blockInfo);
    }

    public override void CleanUp()
    {
        base.CleanUp();
        _onnxOperation.CleanUp();
    }

    /// <summary>
    /// Reports false.
    /// </summary>
    public override bool SupportsHierarchy => false;
}
