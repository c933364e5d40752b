/*
 * Base for classification model holders that produce a per-column predicted class index and can
 * nest further classifiers. PoolNewFrame adds this holder's prediction frame for the chunk to the
 * stack and then recurses into every sub-holder. A sub-holder is attached to one class of this
 * model's category factor. Its Apply finds the columns predicted as that class, runs the child
 * model only if any were found, and overwrites those columns of the parent result with the child's
 * predictions.
 */
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.RealTime.Holder;

namespace Jallavia.Breeze.Api.RealTime.Holder
{
    //must be extended
    public abstract class RtClassificationModelModuleHolder : RtModelModuleHolder
    {
        public readonly RtModelFrame PredictionFrame;
        private readonly RtModelFramePool _classificationFramePool;

        protected RtClassificationModelModuleHolder(Analyse analyse, RtModelParameters modelParameter,
            BandCount bandCount, LineWidth frameColumns, BandNames bandNames, int blocks, SegmentationList segmentations = null)
            : base(analyse, modelParameter, bandCount, frameColumns, bandNames,
                blocks, segmentations)
        {
            PredictionFrame = new RtModelFrame(analyse, BandNames, frameColumns, blocks, RtModelFrame.ModelFrameType.Classification);
            _classificationFramePool = CreateModelFramePool(frameColumns, blocks, analyse);
        }

        private RtModelFramePool CreateModelFramePool(LineWidth frameColumns, int blocks, Analyse analyse)
        {
            return RtModelFramePool.FromClassification(frameColumns, blocks, analyse);
        }

        public override void PoolNewFrame(RtFrameStack frameStack, Frame frame, int chunk, int blocks)
        {
            // Each chunk's model frame comes from this holder's classification pool; sub-holders
            // add their own frames afterwards.
            frameStack.AddModelFrame(_classificationFramePool.Frame(chunk));
            for (int i = 0; i < SubHolders.Count; i++)
            {
                SubHolders[i].Holder.PoolNewFrame(frameStack, frame, chunk, blocks);
            }
        }

        public void AddSubHolder(RtClassificationModelModuleHolder holder, string connectionClass)
        {
            // Resolves the class by name and throws if the category factor has no such class.
            var cls = Analyse.CategoryFactor.GetClass(connectionClass)
                      ?? throw new System.Exception($"Cannot find connection class ({connectionClass})");
            // Checks the child's category factor against this one before linking.
            Analyse.CategoryFactor.CheckHierarchy(holder.Analyse.CategoryFactor);

            AddSubHolder(holder, cls);
        }

        public void AddSubHolder(RtClassificationModelModuleHolder holder, CatClass catClass)
        {
            SubHolders.Add(new SubHolder(holder, catClass, Blocks));
        }

        public override void CleanUp()
        {
            base.CleanUp();
            _classificationFramePool.CleanUp();
        }

        public virtual bool SupportsHierarchy => true;

        /// <summary>
        /// Links a child classifier to one class value of the parent's prediction.
        /// </summary>
        public class SubHolder
        {
            private readonly int _valueIdx;

            public RtClassificationModelModuleHolder Holder { get; }

            private readonly ReplaceIndex[] _replaceIndexBlockArray;

            public SubHolder(RtClassificationModelModuleHolder holder, CatClass catClass, int blocks)
            {
                _valueIdx = catClass.ValueIdx;
                _replaceIndexBlockArray = new ReplaceIndex[blocks];
                Holder = holder;
            }

            public void Apply(RtFrameStack frameStack, RtFrame parentFrame, FloatMatrix parentResultMatrix, BlockInfo blockInfo)
            {
                var block = blockInfo.Block;
                // One ReplaceIndex per block is created on first use, sized to that block's column
                // count, and reused afterwards.
                if (_replaceIndexBlockArray[block] == null)
                    _replaceIndexBlockArray[block] = new ReplaceIndex(parentResultMatrix.Columns);

                var replaceIndex = _replaceIndexBlockArray[block];
                // Clear only resets the count; stale entries past it are ignored.
                replaceIndex.Clear();

                for (int i = 0; i < parentResultMatrix.Columns; i++)
                {
                    // Row 0 of the parent result holds the class index per column, e.g. with value
                    // index 2 and row [2, 0, 2], columns 0 and 2 are selected.
                    if ((int)parentResultMatrix[0, i] == _valueIdx)
                    {
                        replaceIndex.Add(i);
                    }
                }

                if (!_replaceIndexBlockArray[block].HasIndex())
                    return;

                var resultMatrix = Holder.Apply(frameStack, parentFrame, blockInfo);

                for (int i = 0; i < replaceIndex.Count; i++)
                {
                    var col = replaceIndex.IndexArray[i];
                    // Only selected columns take the child's prediction; the others keep the
                    // parent's class index.
                    parentResultMatrix[0, col] = resultMatrix[0, col];
                }
            }
        }

        /// <summary>
        /// Fixed-capacity list of column indices; each column is added at most once per Apply, so
        /// capacity equals the column count.
        /// </summary>
        public class ReplaceIndex
        {
            internal int[] IndexArray;
            internal int Count = 0;

            public ReplaceIndex(int size)
            {
                IndexArray = new int[size];
            }

            public void Add(int index)
            {
                IndexArray[Count++] = index;
            }

            public bool HasIndex()
            {
                return Count > 0;
            }

            public void Clear()
            {
                Count = 0;
            }
        }
    }
}
