/*
 * Runs a machine-learning model on the blocks of real-time frames, keeping one MlRtModule per
 * worker thread, each built from the model's "Base" module. NewLine hands the current frame stack
 * and chunk to the segmentation, and Apply then uses that segmentation to skip blocks without
 * sample pixels.
 */
using System;
using System.Collections.Generic;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.RealTime.Holder;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method;

public class RtMlOperation : IDisposable
{
    private readonly SegmentationList _segmentations;

    private readonly List<MlRtModule> _mlRtModule = new();
    /// <summary>
    /// Held by reference, so modules the owning holder adds to this list are run as well.
    /// </summary>
    private readonly List<IRtModule> _preProcessingModules;

    public RtMlOperation(SegmentationList segmentations, RtModelParameters modelParameter,
        List<IRtModule> preProcessingModules, int maxBlockColumns, int rows, int threadCount,
        bool useHardwareAcceleration, MlRtModule.ModelType modelType)
    {
        _segmentations = segmentations;
        _preProcessingModules = preProcessingModules;
        for (var th = 0; th < threadCount; th++)
        {
            _mlRtModule.Add(new MlRtModule(modelType, modelParameter.Model.GetModule("Base"),
                maxBlockColumns, rows, useHardwareAcceleration));
        }
    }

    public float ConfidenseLevel
    {
        // Reads the first module's level because the setter keeps all modules equal; with zero
        // threads this indexing throws.
        get => _mlRtModule[0].ConfidenceLevel;
        set { _mlRtModule.ForEach(m => m.ConfidenceLevel = value); }
    }

    public void NewLine(RtFrameStack frameStack, int chunk) { _segmentations.SetFrame(frameStack, chunk); }

    public void Apply(RtFrame preProcessingFrame, RtModelFrame resultFrame, BlockInfo blockInfo)
    {
        var chunk = blockInfo.Chunk;
        var thread = blockInfo.Thread;
        var block = blockInfo.Block;
        // Blocks where the segmentation finds no sample are skipped, leaving their result matrix
        // untouched.
        if (_segmentations
                .IsWithinSample(preProcessingFrame, chunk, thread, block)
                .NumberWithin > 0)
        {
            var frame = preProcessingFrame.GetMatrix(block);
            // Preprocessing modules change the block matrix in place, in list order, before the
            // model sees it.
            for (var idx = 0; idx < _preProcessingModules.Count; idx++)
            {
                var module = _preProcessingModules[idx];
                module.Apply(frame, block);
            }

            // Indexed by the block's thread so each thread uses its own model instance; thread
            // indices must stay below the threadCount given to the constructor.
            _mlRtModule[thread]
                .Apply(frame.Data, resultFrame.GetMatrix(block));
        }
    }

    public void Dispose()
    {
        _mlRtModule.ForEach(m => m.Dispose());
    }
}
