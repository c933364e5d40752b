/*
 * Holds a list of frame stacks, and for each block it is given, runs the predictor's block step on
 * every stack in list order, passing the stack index, thread, block and stack count. FrameStacks
 * stays null until Clear creates it or a caller assigns it, so Add needs one of those first.
 */
namespace Jallavia.Breeze.Api.RealTime.Worker
{
    using Jallavia.Breeze.Api.RealTime.Frames;

    public class PredictWork : IWork
    {
        public RtFrameStackList FrameStacks;

        private readonly RtFramePredictor predictor;

        public PredictWork(RtFramePredictor predictor)
        {
            this.predictor = predictor;
        }

        public void Clear()
        {
            FrameStacks = new RtFrameStackList();
        }

        public void Add(RtFrameStack frameStack)
        {
            FrameStacks.Add(frameStack);
        }

        public void Perform(int thread, int block)
        {
            for (var k = 0; k < FrameStacks.Count; k++)
            {
                predictor.ApplyBlock(FrameStacks[k],
                    new BlockInfo(FrameStacks[k], k, thread, block, FrameStacks.Count));
            }
        }
    }
}
