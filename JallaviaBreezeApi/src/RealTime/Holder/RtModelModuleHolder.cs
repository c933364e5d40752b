using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;

namespace Jallavia.Breeze.Api.RealTime.Holder
{
    /// <summary>
    /// Runs the model of one analyse on every block: the model's bands (IncIdxArray) are copied from
    /// the parent frame into the pretreatment frame, ApplyLocal pretreats them and writes the
    /// model's result into the analyse's model frame, then sub-holders and child holders run on it.
    /// The result has one row per name of CreateBandNamesFromVariableNames (BandNames); the rows of
    /// the input are RowsBandNames.
    /// </summary>
    public abstract partial class RtModelModuleHolder : RtModuleHolder, IDisposable
    {
        public enum ApplyTo
        {
            Pixel,
            Object
        }

        protected readonly RtFrame _preProcessingFrame;

        private readonly int[] _modelBands;

        protected RtModelModuleHolder(Analyse analyse, RtModelParameters modelParameters, BandCount bandCount,
            LineWidth frameColumns, BandNames rowsBandNames, int blocks) : base(analyse.Uid)
        {
            Analyse = analyse;
            BandCount = bandCount;
            RowsBandNames = rowsBandNames;
            Blocks = blocks;
            _modelBands = Enumerable.Range(0, bandCount.Value).ToArray();
            IncIdxArray = _modelBands;
            BandNames = new BandNames(CreateBandNamesFromVariableNames(analyse, modelParameters));
            _preProcessingFrame = new RtFrame(bandCount, frameColumns, rowsBandNames, blocks);
        }

        public Analyse Analyse { get; }

        public BandCount BandCount { get; }

        public BandNames RowsBandNames { get; }

        /// <summary>
        /// One name per row of the result.
        /// </summary>
        public BandNames BandNames { get; }

        public int Blocks { get; }

        /// <summary>
        /// For each band of the model, its row in the parent frame.
        /// </summary>
        public int[] IncIdxArray { get; private set; }

        /// <summary>
        /// Pretreatments run in place on the copied spectra, in list order.
        /// </summary>
        public List<IRtModule> PreProcessingModules { get; } = new();

        /// <summary>
        /// False for holders that read other results instead of the parent's spectra.
        /// </summary>
        protected virtual bool ShouldCopyIntoFrame => true;

        protected internal abstract IList<string> CreateBandNamesFromVariableNames(Analyse analyse,
            RtModelParameters modelParameter);

        protected internal abstract void ApplyLocal(RtFrame preProcessingFrame, RtModelFrame resultFrame,
            BlockInfo blockInfo);

        /// <summary>
        /// The frame the spectra are copied into and pretreated in; each block is only ever worked
        /// on by one thread at a time, so one frame serves every line.
        /// </summary>
        protected virtual RtFrame PreProcessingFrame(RtFrameStack frameStack) => _preProcessingFrame;

        public override FloatMatrix Apply(RtFrameStack frameStack, RtFrame parentFrame, BlockInfo blockInfo)
        {
            int block = blockInfo.Block;
            var preProcessingFrame = PreProcessingFrame(frameStack);
            if (ShouldCopyIntoFrame)
            {
                CopyModelBands(parentFrame.GetMatrix(block), preProcessingFrame.GetMatrix(block));
            }

            var resultFrame = frameStack.ModelFrame(Analyse)!;
            ApplyLocal(preProcessingFrame, resultFrame, blockInfo);
            var resultMatrix = resultFrame.GetMatrix(block);
            ApplySubHolders(frameStack, parentFrame, resultMatrix, blockInfo);
            for (int i = 0; i < Holders.Count; i++)
            {
                Holders[i].Apply(frameStack, resultFrame, blockInfo);
            }
            return resultMatrix;
        }

        /// <summary>
        /// Runs the child models of a classification hierarchy on the pixels of their class.
        /// </summary>
        partial void ApplySubHolders(RtFrameStack frameStack, RtFrame parentFrame, FloatMatrix resultMatrix,
            BlockInfo blockInfo);

        private void CopyModelBands(FloatMatrix source, FloatMatrix target)
        {
            var src = source.Data;
            var dst = target.Data;
            int srcRows = source.Rows;
            int rows = target.Rows;
            var bands = IncIdxArray;
            for (int c = 0; c < target.Columns; c++)
            {
                int s = c * srcRows;
                int t = c * rows;
                for (int i = 0; i < rows; i++)
                {
                    dst[t + i] = src[s + bands[i]];
                }
            }
        }

        public override RtFrame? GetResultFrame(RtFrameStack frameStack) => frameStack.ModelFrame(Analyse, false);

        /// <summary>
        /// The parent frame now holds only the bands of optimizedIncIdxArray: the model's bands are
        /// looked up there.
        /// </summary>
        public override void Optimize(int[] optimizedIncIdxArray)
        {
            base.Optimize(optimizedIncIdxArray);
            IncIdxArray = _modelBands.Select(b => Array.IndexOf(optimizedIncIdxArray, b)).ToArray();
            if (IncIdxArray.Contains(-1))
            {
                throw new InvalidOperationException($"Analyse {Analyse.Name} needs bands that were optimized away");
            }
        }

        public override void CleanUp()
        {
            base.CleanUp();
            foreach (var module in PreProcessingModules)
            {
                module.CleanUp();
            }
            PreProcessingModules.Clear();
        }

        public virtual void Dispose()
        {
            CleanUp();
        }
    }
}
