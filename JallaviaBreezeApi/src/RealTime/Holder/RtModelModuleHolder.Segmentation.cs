/*
 * Adds to the model holder an optional list of segmentations and a list of sub-holders. After
 * `ApplyLocal`, `Apply` runs each sub-holder on the same parent frame and the block's result
 * matrix.
 */
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.RealTime.Holder
{
    public abstract partial class RtModelModuleHolder
    {
        /// <summary>
        /// The segmentations active where the holder sits in the tree; holders that work only inside
        /// samples use them.
        /// </summary>
        protected readonly SegmentationList? Segmentations;

        /// <summary>
        /// Delegates to the main constructor, then stores the segmentations, which may be null.
        /// </summary>
        protected RtModelModuleHolder(Analyse analyse, RtModelParameters modelParameters, BandCount bandCount,
            LineWidth frameColumns, BandNames rowsBandNames, int blocks, SegmentationList? segmentations)
            : this(analyse, modelParameters, bandCount, frameColumns, rowsBandNames, blocks)
        {
            Segmentations = segmentations;
        }

        /// <summary>
        /// Empty until filled from outside, in which case `ApplySubHolders` does nothing.
        /// </summary>
        public List<RtClassificationModelModuleHolder.SubHolder> SubHolders { get; } = new();

        partial void ApplySubHolders(RtFrameStack frameStack, RtFrame parentFrame, FloatMatrix resultMatrix,
            BlockInfo blockInfo)
        {
            // Sub-holders run in list order, and each gets the same parent frame, result matrix
            // and block info.
            for (int i = 0; i < SubHolders.Count; i++)
            {
                SubHolders[i].Apply(frameStack, parentFrame, resultMatrix, blockInfo);
            }
        }
    }
}
