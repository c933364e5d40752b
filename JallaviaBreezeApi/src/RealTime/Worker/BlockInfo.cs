namespace Jallavia.Breeze.Api.RealTime.Worker
{
    using Jallavia.Breeze.Api.RealTime.Frames;
    using Jallavia.Breeze.Api.Util.Matrix;

    /// <summary>
    /// What one worker handles: one block of the frame stack of one chunk (line of the batch),
    /// with the saturated band count of each pixel of the block.
    /// </summary>
    public class BlockInfo
    {
        public BlockInfo(RtFrameStack frameStack, int chunk, int thread, int block, int chunks)
        {
            FrameStack = frameStack;
            Chunk = chunk;
            Thread = thread;
            Block = block;
            Chunks = chunks;
        }

        public RtFrameStack FrameStack { get; }
        public int Chunk { get; }
        public int Thread { get; }
        public int Block { get; }
        public int Chunks { get; }

        /// <summary>
        /// Saturated bands per pixel column of the block.
        /// </summary>
        public int[] Saturated { get; private set; } = [];

        public int NumberSaturatedPixelsInBlock { get; set; }

        /// <summary>
        /// Clears the counts and sizes them to the columns of the matrix; without a matrix the
        /// size stays.
        /// </summary>
        public void ResetSaturated(FloatMatrix? matrix)
        {
            NumberSaturatedPixelsInBlock = 0;
            if (matrix != null && matrix.Columns != Saturated.Length)
            {
                Saturated = new int[matrix.Columns];
            }
            else
            {
                Array.Clear(Saturated);
            }
        }
    }
}
