using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;
using Frame = Jallavia.Breeze.Api.Frames.Frame;

namespace Jallavia.Breeze.Api.RealTime.Holder
{
    /// <summary>
    /// The root of the holder tree: copies each block of the camera line (its bands as rows) into
    /// the raw frame of the stack, counts the saturated bands of every pixel for the saturation
    /// step, and runs the child holders (references, models) on it.
    /// </summary>
    public class RtRawModuleHolder : RtModuleHolder
    {
        private readonly LineWidth _lineWidth;
        private readonly int _blocks;
        private readonly float _saturationLevel;
        private int[][] _blockIndexMaps = [];

        public RtRawModuleHolder(BandCount bandCount, LineWidth lineWidth, BandNames bandNames, MaxSignal maxSignal,
            int chunks, int blocks, bool keepFramesInPool) : base("Raw")
        {
            _lineWidth = lineWidth;
            _blocks = blocks;
            framePool = keepFramesInPool
                ? new RtFramePool(bandCount, lineWidth, bandNames, blocks)
                : new RtFramePoolFixed(bandCount, lineWidth, bandNames, chunks, blocks);
            // The same level as the saturation step: 99% of the max signal; no counting without one.
            _saturationLevel = MaxSignal.Valid(maxSignal) ? Math.Max(1000, maxSignal.Value * 0.99f) : float.MaxValue;
            RealtimeVariables.Add(new RtBasicVariable(this, Name, [0, MaxSignal.Valid(maxSignal) ? maxSignal.Value : 1]));
            CreateBlockIndexMaps(Enumerable.Range(0, bandCount.Value).ToArray());
        }

        /// <summary>
        /// For each block, the index in the camera line (band * width + pixel) of every value of
        /// the block's column-major matrix.
        /// </summary>
        private void CreateBlockIndexMaps(int[] bands)
        {
            var layout = new RtFrame.BlockLayout(_lineWidth, _blocks);
            _blockIndexMaps = new int[_blocks][];
            for (int b = 0; b < _blocks; b++)
            {
                int offset = layout.Offsets[b];
                var map = _blockIndexMaps[b] = new int[layout.Counts[b] * bands.Length];
                for (int col = 0, i = 0; col < layout.Counts[b]; col++)
                {
                    foreach (var band in bands)
                    {
                        map[i++] = band * _lineWidth.Value + offset + col;
                    }
                }
            }
        }

        public override void PoolNewFrame(RtFrameStack frameStack, Frame frame, int chunk, int blocks)
        {
            frameStack.RawFrame = framePool!.Frame(chunk);
        }

        public override FloatMatrix? Apply(RtFrameStack frameStack, RtFrame parentFrame, BlockInfo blockInfo)
        {
            int block = blockInfo.Block;
            var rawFrame = frameStack.RawFrame!;
            var matrix = rawFrame.GetMatrix(block);
            frameStack.CameraFrame!.CopyFrameBlock(matrix, _blockIndexMaps[block]);

            blockInfo.ResetSaturated(matrix);
            var saturated = blockInfo.Saturated;
            var data = matrix.Data;
            int rows = matrix.Rows;
            for (int col = 0; col < matrix.Columns; col++)
            {
                int count = 0;
                for (int i = col * rows; i < (col + 1) * rows; i++)
                {
                    if (data[i] >= _saturationLevel)
                    {
                        count++;
                    }
                }
                saturated[col] = count;
            }

            for (int i = 0; i < Holders.Count; i++)
            {
                Holders[i].Apply(frameStack, rawFrame, blockInfo);
            }
            return null;
        }

        public override RtFrame? GetResultFrame(RtFrameStack frameStack) => frameStack.RawFrame;

        public override void Optimize(int[] optimizedIncIdxArray)
        {
            base.Optimize(optimizedIncIdxArray);
            CreateBlockIndexMaps(optimizedIncIdxArray);
        }
    }
}
