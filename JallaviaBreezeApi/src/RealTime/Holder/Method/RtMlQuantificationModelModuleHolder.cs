/*
 * Sets up a real-time quantification holder that runs an ML model per block through RtMlOperation
 * with the quantification model type. Unlike the classification holder, it owns an
 * RtModelFramePool of quantification frames. When a frame is pooled, it adds that pool's frame for
 * the chunk to the stack itself instead of calling the base class. Each property factor of the
 * analysis becomes a real-time variable with its own index, min and max.
 */
using System.Collections.Generic;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;
using Jallavia.Breeze.Api.RealTime.Holder;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method;

public class RtMlQuantificationModelModuleHolder : RtModelModuleHolder
{
    private readonly RtModelFramePool _framePool;
    private readonly RtMlOperation _RtMlOperation;

    public RtMlQuantificationModelModuleHolder(Analyse analyse, RtModelParameters modelParameter,
        BandCount frameRows, LineWidth frameColumns, BandNames rowsBandNames, int blocks,
        SegmentationList segmentations,
        bool? useHardwareAcceleration, int numberOfThreads) :
        base(analyse, modelParameter, frameRows, frameColumns, rowsBandNames, blocks)
    {
        var m = modelParameter.Model;
        // Source of the quantification result frames that PoolNewFrame requests by chunk.
        _framePool = new RtModelFramePool(frameColumns, blocks, analyse, BandNames,
            RtModelFrame.ModelFrameType.Quantification, 300);
        RtModelHolderHelper.AddModulesFromSetupList(m.Forward, PreProcessingModules, blocks);
        _RtMlOperation = new RtMlOperation(segmentations, modelParameter, PreProcessingModules,
            _preProcessingFrame.MaxBlockColumns, IncIdxArray.Length, numberOfThreads,
            useHardwareAcceleration.GetValueOrDefault(), MlRtModule.ModelType.Quantification);

        // Indices follow the order of PropertyFactors, so the third factor gets index 2.
        var idx = 0;
        foreach (var factor in analyse.PropertyFactors)
        {
            RealtimeVariables.Add(new RtVariable(this, factor, factor.Name, idx++, factor.Min, factor.Max));
        }
    }

    protected internal override IList<string> CreateBandNamesFromVariableNames(Analyse analyse,
        RtModelParameters modelParameter)
    {
        return analyse.PropertyFactors.GetVariableNames(analyse);
    }

    protected internal override void ApplyLocal(RtFrame preProcessingFrame, RtModelFrame resultFrame,
        BlockInfo blockInfo)
    {
        _RtMlOperation.Apply(preProcessingFrame, resultFrame, blockInfo);
    }

    public override void PoolNewFrame(RtFrameStack frameStack, Frame frame, int chunk, int blocks)
    {
        // The segmentation must receive the new frame stack before any block of this chunk is
        // applied.
        _RtMlOperation.NewLine(frameStack, chunk);
        frameStack.AddModelFrame(_framePool.Frame(chunk));
    }

    public override void Dispose()
    {
        base.Dispose();
        _RtMlOperation.Dispose();
    }
}
