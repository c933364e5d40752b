/*
 * Builds absorbance frames in the real-time chain. For each block, Apply copies the parent frame's
 * block into the stack's absorbance frame and converts it in place with the absorbance module. It
 * then runs child holders on that frame and finally passes it to an optional average module.
 * PoolNewFrame takes the absorbance frame for each chunk from a pool chosen at construction.
 */
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;

namespace Jallavia.Breeze.Api.RealTime.Holder
{
    public sealed class RtAbsorbanceModuleHolder : RtModuleHolder, AverageRtModule.IAverageRtModuleHolder
    {
        public AbsorbanceRtModule AbsorbanceRealtimeModule { get; }

        private AverageRtModule averageRtModule;

        public RtAbsorbanceModuleHolder(BandCount frameRows, LineWidth frameColumns,
            BandNames bandNames, int chunks, int blocks, bool keepFramesInPool, int maxLines) : base("Absorbance")
        {
            AbsorbanceRealtimeModule = new AbsorbanceRtModule();
            // With keepFramesInPool the pool is built from the maxLines value and produces
            // RtFrameAbsorbance frames; otherwise a fixed pool is sized by chunks.
            framePool = keepFramesInPool
                ? new RtFrameAbsorbancePool(frameRows, frameColumns, bandNames, blocks, maxLines)
                : new RtFramePoolFixed(frameRows, frameColumns, bandNames, chunks, blocks);
            RealtimeVariables.Add(new RtBasicVariable(this, Name, new []{ 0.0f, 1.0f}));
        }

        public override FloatMatrix Apply(RtFrameStack frameStack, RtFrame parentFrame, BlockInfo blockInfo)
        {
            var block = blockInfo.Block;
            var absorbanceFrame = frameStack.AbsorbanceFrame;
            var matrix = absorbanceFrame.GetMatrix(block);
            // The conversion works on the copy, so the parent frame's block stays unchanged for
            // other consumers.
            matrix.CopyFrom(parentFrame.GetMatrix(block));
            AbsorbanceRealtimeModule.Apply(matrix, block);

            for (int i = 0; i < Holders.Count; i++)
            {
                // Children receive the absorbance frame as their parent, so they see converted
                // values.
                Holders[i].Apply(frameStack, absorbanceFrame, blockInfo);
            }

            // The average module runs after the children and gets the converted block matrix.
            averageRtModule?.Apply(matrix, block);
            // The result is returned as null; the output lives in frameStack.AbsorbanceFrame,
            // which GetResultFrame returns.
            return null;
        }

        public override RtFrame GetResultFrame(RtFrameStack frameStack)
        {
            return frameStack.AbsorbanceFrame;
        }
    
        public override void PoolNewFrame(RtFrameStack frameStack, Frame frame, int chunk, int blocks)
            => frameStack.AbsorbanceFrame = framePool.Frame(chunk);
    
        public override void Optimize(int[] optimizedIncIdxArray)
        {
            framePool.Optimize(optimizedIncIdxArray);
        }

        public void SetAverageRtModule(AverageRtModule averageRtModule)
        {
            this.averageRtModule = averageRtModule;
        }

        public override void CleanUp()
        {
            base.CleanUp();
            // The average module is cleaned up after the base, and only when one was set.
            averageRtModule?.CleanUp();
        }

        private class RtFrameAbsorbancePool : RtFramePool
        {
            public RtFrameAbsorbancePool(BandCount bandCount, LineWidth lineWidth, BandNames bandNames, int blocks, int initiateFrames = 300)
                : base(bandCount, lineWidth, bandNames, blocks, initiateFrames)
            { }

            protected override RtFrame CreateFrame(BandCount frameRows, LineWidth frameColumns,
                BandNames bandNames, int blocks)
            {
                // Every pooled frame gets a reference to this pool and shares the single static
                // AbsorbanceToReflectance converter.
                return new RtFrameAbsorbance(frameRows, frameColumns, bandNames, blocks, this, AbsToRef);
            }

            private static readonly AbsorbanceToReflectance AbsToRef = new AbsorbanceToReflectance();
        }
    }
}
