/*
 * Runs an imported ONNX regression model on pixels and produces one result row per property
 * factor. The constructor sets up a private frame pool, appends the forward pretreatment modules,
 * builds the ONNX operation with that module list, and registers one variable per property factor
 * with its range. ApplyLocal only forwards each block to the operation. PoolNewFrame notifies the
 * operation of the new line and then adds a frame from the private pool.
 */
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;
using Frame = Jallavia.Breeze.Api.Frames.Frame;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method;

/// <summary>
/// Quantification holder running an imported ONNX model ("Base" module): one result row per
/// property factor.
/// </summary>
public class RtOnnxQuantificationModelModuleHolder : RtModelModuleHolder
{
    /// <summary>
    /// Supplies the result frames in place of the base pooling.
    /// </summary>
    private readonly RtModelFramePool _framePool;
    private readonly RtOnnxOperation _onnxOperation;

    public RtOnnxQuantificationModelModuleHolder(Analyse analyse, RtModelParameters modelParameter,
        BandCount frameRows, LineWidth frameColumns, BandNames rowsBandNames, int blocks,
        SegmentationList segmentations, bool? useHardwareAcceleration, int numberOfThreads)
        : base(analyse, modelParameter, frameRows, frameColumns, rowsBandNames, blocks, segmentations)
    {
        _framePool = new RtModelFramePool(frameColumns, blocks, analyse, BandNames,
            RtModelFrame.ModelFrameType.Quantification, 300);
        // Must run before the operation below is built, since it receives PreProcessingModules.
        RtModelHolderHelper.AddModulesFromSetupList(modelParameter.Model.Forward, PreProcessingModules, blocks);
        // The model type is fixed to Quantification, and a null acceleration flag becomes false.
        _onnxOperation = new RtOnnxOperation(segmentations, modelParameter, PreProcessingModules,
            _preProcessingFrame.MaxBlockColumns, IncIdxArray.Length, numberOfThreads,
            useHardwareAcceleration.GetValueOrDefault(), OnnxRtModule.ModelType.Quantification);
        // Variable index follows the order of the property factors, so the first factor is row 0
        // and the second is row 1.
        var idx = 0;
        foreach (var factor in analyse.PropertyFactors)
        {
            RealtimeVariables.Add(new RtVariable(this, factor, factor.Name, idx++, factor.Min, factor.Max));
        }
    }

    protected internal override IList<string> CreateBandNamesFromVariableNames(Analyse analyse,
        RtModelParameters modelParameter) => analyse.PropertyFactors.GetVariableNames(analyse);

    protected internal override void ApplyLocal(RtFrame preProcessingFrame, RtModelFrame resultFrame,
        BlockInfo blockInfo)
    {
        _onnxOperation.Apply(preProcessingFrame, resultFrame, blockInfo);
    }

    public override void PoolNewFrame(RtFrameStack frameStack, Frame frame, int chunk, int blocks)
    {
        _onnxOperation.NewLine(frameStack, chunk);
        // Adds a frame from the private pool instead of calling the base.
        frameStack.AddModelFrame(_framePool.Frame(chunk));
    }

    public override void CleanUp()
    {
        base.CleanUp();
        _framePool.CleanUp();
        // Releases the operation after the pool.
        _onnxOperation.CleanUp();
    }
}
