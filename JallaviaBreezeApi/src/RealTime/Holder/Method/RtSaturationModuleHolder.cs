/*
 * Computes, for each pixel of a block, the percentage of its bands whose signal reaches a fixed
 * saturation level. That percentage becomes the only row of the analyse's model frame. The
 * constructor fixes the level once, and `PoolNewFrame` must put a pooled model frame on the stack
 * for each chunk before `Apply` reaches `ApplyLocal`. `CleanUp` releases that pool after the base
 * cleanup.
 */
using System;
using System.Collections.Generic;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method
{
    /// <summary>
    /// Quantifies saturation: the percentage of a pixel's bands whose raw signal reaches the
    /// saturation level, 99% of the workflow's max signal but never below 1000 (as
    /// SaturationRtModule).
    /// </summary>
    public class RtSaturationModuleHolder : RtModelModuleHolder
    {
        /// <summary>
        /// Pooled model frames, one handed out per chunk in `PoolNewFrame` and released in
        /// `CleanUp`.
        /// </summary>
        private readonly RtModelFramePool _framePool;

        /// <summary>
        /// Fixed at construction and compared with every raw value in `ApplyLocal`.
        /// </summary>
        private readonly float _saturationLevel;

        public RtSaturationModuleHolder(Analyse analyse, RtModelParameters modelParameter, BandCount bandCount,
            LineWidth frameColumns, BandNames bandNames, int blocks, SegmentationList segmentations,
            WorkflowInfo info)
            : base(analyse, modelParameter, bandCount, frameColumns, bandNames, blocks, segmentations)
        {
            Info = info;
            MaxSignal maxSignal = info?.MaxSignal;
            // For example, a max signal of 4095 gives 4054.05, while a missing or invalid max
            // signal gives the 1000 floor.
            _saturationLevel = Math.Max(1000, MaxSignal.Valid(maxSignal) ? maxSignal.Value * 0.99f : 0f);
            _framePool = new RtModelFramePool(frameColumns, blocks, analyse, BandNames,
                RtModelFrame.ModelFrameType.Quantification, 300);
            // Exposes result row 0 as the value of the first property factor, which is the row
            // `ApplyLocal` writes.
            RealtimeVariables.Add(new RtVariable(this, analyse.PropertyFactors[0], 0));
        }

        protected internal override sealed IList<string> CreateBandNamesFromVariableNames(Analyse analyse,
            RtModelParameters modelParameter)
        {
            // Exactly one result row, named after the first property factor.
            return [analyse.PropertyFactors[0].Name];
        }

        protected internal override sealed void ApplyLocal(RtFrame preProcessingFrame, RtModelFrame resultFrame,
            BlockInfo blockInfo)
        {
            int block = blockInfo.Block;
            // The raw counts decide saturation; without a raw frame the copied bands are used.
            RtFrame source = blockInfo.FrameStack.RawFrame ?? preProcessingFrame;
            var spectra = source.GetMatrix(block);
            float[] data = spectra.Data;
            int rows = spectra.Rows;
            var results = resultFrame.GetMatrix(block);
            // Matrices are column-major, so pixel `col` holds its `rows` band values from index
            // `rows * col`.
            for (int col = 0; col < spectra.Columns; col++)
            {
                int saturated = 0;
                int start = rows * col;
                for (int band = 0; band < rows; band++)
                {
                    if (data[start + band] >= _saturationLevel)
                        saturated++;
                }
                // For example, 56 of 224 bands at or above the level gives 100 * 56 / 224 = 25.
                results[0, col] = 100f * saturated / rows;
            }
        }

        public override void PoolNewFrame(RtFrameStack frameStack, Frame frame, int chunk, int blocks)
        {
            frameStack.AddModelFrame(_framePool.Frame(chunk));
        }

        public override void CleanUp()
        {
            // Base cleanup runs first, then the frame pool is released.
            base.CleanUp();
            _framePool.CleanUp();
        }
    }
}
