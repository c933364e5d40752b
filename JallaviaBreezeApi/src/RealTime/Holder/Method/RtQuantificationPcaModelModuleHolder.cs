/*
 * Runs a quantification model's pretreatment chain block by block on incoming frames, keeping a
 * pool of quantification model frames next to the inherited input frame pool. PoolNewFrame puts
 * one frame from each pool for the chunk on the frame stack, filing the input frame under the
 * analysis uid so PreProcessingFrame can fetch it back. ApplyLocal then hands that block's matrix
 * to each pretreatment module in list order and resets the block's saturation from the processed
 * matrix.
 */
using MathNet.Numerics.LinearAlgebra;
using NumSharp.Utilities;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors.Property;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.RealTime.Holder;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method
{
    public class RtQuantificationPcaModelModuleHolder : RtModelModuleHolder
    {
        private readonly RtModelFramePool _framePool;
        public RtQuantificationPcaModelModuleHolder(Analyse analyse, IList<IRtModule> pretreatments,
            RtModelParameters modelParameters, BandCount bandCount, LineWidth frameColumns, BandNames bandNames, int blocks, SegmentationList segmentations) :
            base(analyse, modelParameters, bandCount, frameColumns, bandNames, blocks, segmentations)
        {
            // The model pool and the input pool are both given the same value, 300.
            _framePool = new RtModelFramePool(frameColumns, blocks, analyse, BandNames, RtModelFrame.ModelFrameType.Quantification, 300);
            framePool = new RtFramePool(bandCount, frameColumns, bandNames, blocks, 300);
            // Pretreatments run in the order of this list, so their order decides the result.
            PreProcessingModules.AddRange(pretreatments);
        }

        protected override RtFrame PreProcessingFrame(RtFrameStack frameStack)
        {
            // Reads back the frame that PoolNewFrame filed under this same uid.
            return frameStack.GetFrame(Analyse.Uid);
        }

        protected internal sealed override void ApplyLocal(RtFrame preProcessingFrame, RtModelFrame resultFrame, BlockInfo blockInfo)
        {
            var block = blockInfo.Block;
            var inputMatrix = preProcessingFrame.GetMatrix(block);
            // Each module gets the same matrix object, so a module sees whatever the modules
            // before it left there.
            for (var i = 0; i < PreProcessingModules.Count; i++)
            {
                PreProcessingModules[i].Apply(inputMatrix, block);
            }
            // Runs after every pretreatment, so saturation reflects the processed values.
            blockInfo.ResetSaturated(inputMatrix);
        }

        /// <summary>
        /// One band per property factor, e.g. analysis "A" with factors "P1" and "P2" gives "A_P1"
        /// and "A_P2".
        /// </summary>
        protected internal sealed override IList<string> CreateBandNamesFromVariableNames(Analyse analyse, RtModelParameters modelParameter)
        {
            var variableNames = new List<string>();
            foreach (var propertyFactor in analyse.PropertyFactors)
            {
                variableNames.Add(analyse.Uid + "_" + propertyFactor.Uid);
            }
            return variableNames;
        }

        public sealed override void PoolNewFrame(RtFrameStack frameStack, Frame frame, int chunk, int blocks)
        {
            frameStack.AddModelFrame(_framePool.Frame(chunk));
            frameStack.AddFrame(Analyse.Uid, framePool.Frame(chunk));
        }
        public override void CleanUp()
        {
            base.CleanUp();
            // The local model pool is cleaned up after the base cleanup has run.
            _framePool.CleanUp();
        }
    }
}
