using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Segmentation;
using Jallavia.Breeze.Api.RealTime.Strategy;
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.RealTime.Holder
{
    /// <summary>
    /// The segmentations above a model holder: a pixel is worked on only where every one of them
    /// keeps it. Without segmentations every pixel is.
    /// </summary>
    public class SegmentationList
    {
        private readonly AbstractSegmentation[][] _segmentations;
        private readonly RtFrameStack?[] _frameStacks;
        private readonly SegmentationBlock[][] _blocks;

        public SegmentationList() : this(null, null, 1, 1, 1, null)
        {
        }

        /// <summary>
        /// Each thread gets the segmentations' thread-safe instances; chunks and blocks size the
        /// masks (one per chunk and block), the line width their pixels.
        /// </summary>
        public SegmentationList(WorkflowInfo? workflowInfo, List<SegmentationNode>? segmentationNodes, int chunks,
            int threads, int blocks, LineWidth? lineWidth)
        {
            var nodes = segmentationNodes ?? [];
            _segmentations = new AbstractSegmentation[threads][];
            for (int t = 0; t < threads; t++)
            {
                _segmentations[t] = nodes.Select(node => node.Function is IRealtimeSampleDetectionSegmentation detection
                    ? (AbstractSegmentation)detection.CreateCloneForThreadSafety(workflowInfo!, node)
                    : (AbstractSegmentation)node.Function).ToArray();
            }

            _frameStacks = new RtFrameStack?[chunks];
            var layout = lineWidth != null ? new RtFrame.BlockLayout(lineWidth, blocks) : null;
            _blocks = new SegmentationBlock[chunks][];
            for (int c = 0; c < chunks; c++)
            {
                _blocks[c] = new SegmentationBlock[blocks];
                for (int b = 0; b < blocks; b++)
                {
                    _blocks[c][b] = new SegmentationBlock(layout?.GetColumnCountFor(b) ?? 0);
                }
            }
        }

        /// <summary>
        /// The frame stack of the line the chunk works on next.
        /// </summary>
        public void SetFrame(RtFrameStack frameStack, int chunk)
        {
            _frameStacks[chunk] = frameStack;
        }

        /// <summary>
        /// Which pixels of the block of the frame lie in a sample. The result is reused for the
        /// chunk and block.
        /// </summary>
        public SegmentationBlock IsWithinSample(in RtFrame frame, int chunk, int thread, int block)
        {
            var result = _blocks[chunk][block];
            int columns = frame.GetBlockLayout().GetColumnCountFor(block);
            int offset = frame.BlockOffset[block];
            if (result.WithinArray.Length != columns)
            {
                result.WithinArray = new bool[columns];
            }

            var segmentations = _segmentations[thread];
            var frameStack = _frameStacks[chunk]!;
            var frames = new RtFrame[segmentations.Length];
            for (int s = 0; s < segmentations.Length; s++)
            {
                frames[s] = segmentations[s] is AbstractHolderSegmentation holder ? holder.GetRealtimeFrame(frameStack) : frame;
            }

            int within = 0;
            for (int c = 0; c < columns; c++)
            {
                bool inside = true;
                for (int s = 0; s < segmentations.Length && inside; s++)
                {
                    inside = segmentations[s].GetSegmentationValue(frameStack, frames[s], offset + c);
                }
                result.WithinArray[c] = inside;
                if (inside) within++;
            }
            result.NumberWithin = within;
            return result;
        }

        public class SegmentationBlock
        {
            public SegmentationBlock(int columns)
            {
                WithinArray = new bool[columns];
            }

            /// <summary>
            /// Per pixel of the block: in a sample.
            /// </summary>
            public bool[] WithinArray { get; internal set; }

            public int NumberWithin { get; internal set; }
        }
    }
}
