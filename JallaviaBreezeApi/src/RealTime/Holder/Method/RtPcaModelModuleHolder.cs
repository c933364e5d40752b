/*
 * Computes principal-component scores for every pixel and offers a nested helper that flags pixels
 * lying too far from the model. The holder pretreats each block in place, projects it with the
 * "TPred" loadings into the result frame, and then calls ResetSaturated on that result. Result
 * frames come from a private pool. The nested helper is active only when both a "DmodX" and a
 * "Dcrit" module are present; it writes 0 or 1 per pixel into row 0 of a result frame.
 */
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Frame = Jallavia.Breeze.Api.Frames.Frame;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method
{
    /// <summary>
    /// PCA scores of every pixel: forward pretreatment, then t = P'x with the loadings of the
    /// "TPred" module, one result row per component (t1, t2, ...).
    /// </summary>
    public class RtPcaModelModuleHolder : RtModelModuleHolder
    {
        /// <summary>
        /// Projection module built from "TPred", whose output is written straight into the result
        /// matrix.
        /// </summary>
        private readonly TPredRtModule _tPredRtModule;
        /// <summary>
        /// Supplies the result frames handed out in PoolNewFrame.
        /// </summary>
        private readonly RtModelFramePool _framePool;

        public RtPcaModelModuleHolder(Analyse analyse, RtModelParameters modelParameters, BandCount bandCount,
            LineWidth frameColumns, BandNames bandNames, int blocks, SegmentationList segmentations)
            : base(analyse, modelParameters, bandCount, frameColumns, bandNames, blocks, segmentations)
        {
            var model = modelParameters.Model;
            _tPredRtModule = new TPredRtModule(model.GetModule("TPred"));
            _framePool = new RtModelFramePool(frameColumns, blocks, analyse, BandNames,
                RtModelFrame.ModelFrameType.Quantification, 300);
            // Appended in setup order and applied in list order by ApplyLocal.
            RtModelHolderHelper.AddModulesFromSetupList(model.Forward, PreProcessingModules, blocks);
        }

        protected internal override IList<string> CreateBandNamesFromVariableNames(Analyse analyse,
            RtModelParameters modelParameter)
        {
            // One name per column of "P", so 3 components give "t1", "t2" and "t3".
            int components = modelParameter.Model.GetModule("TPred").GetMatrix("P").Columns;
            return Enumerable.Range(1, components).Select(i => "t" + i).ToList();
        }

        protected internal override void ApplyLocal(RtFrame preProcessingFrame, RtModelFrame resultFrame,
            BlockInfo blockInfo)
        {
            int block = blockInfo.Block;
            var matrix = preProcessingFrame.GetMatrix(block);
            for (int i = 0; i < PreProcessingModules.Count; i++)
            {
                PreProcessingModules[i].Apply(matrix, block);
            }
            var resultMatrix = resultFrame.GetMatrix(block);
            // The scores are written directly into the result, one row per component.
            _tPredRtModule.Apply(matrix, resultMatrix, blockInfo.Thread, block);
            // Runs on the finished score matrix, after the projection.
            blockInfo.ResetSaturated(resultMatrix);
        }

        public override void PoolNewFrame(RtFrameStack frameStack, Frame frame, int chunk, int blocks)
        {
            // Adds a frame from the private pool instead of calling the base.
            frameStack.AddModelFrame(_framePool.Frame(chunk));
        }

        public override void CleanUp()
        {
            base.CleanUp();
            _framePool.CleanUp();
            // Releases the projection module after the base resources and the pool.
            _tPredRtModule.CleanUp();
        }

        /// <summary>
        /// Marks the pixels that lie too far from the model ("DmodX" module, limit "dcrit" of the
        /// "Dcrit" module): row 0 of the result gets 0 for them and 1 for the others, so that a
        /// following classification (Append) only classifies pixels that fit the model. Without
        /// those modules the check is off.
        /// </summary>
        public class OutlierRtModule
        {
            /// <summary>
            /// Stays null unless both modules are found, and Enabled reports that.
            /// </summary>
            private readonly DmodxRtModule? _dmodxRtModule;
            private readonly float _dcrit;
            /// <summary>
            /// DmodX buffer per block, created on first use and reused afterwards.
            /// </summary>
            private readonly FloatMatrix?[] _dmodx;

            public OutlierRtModule(Analyse analyse, RtModelParameters.RtModuleSetupList modules, LineWidth frameColumns,
                int blocks)
            {
                var dmodx = modules.Find(m => m.Name == "DmodX");
                var dcrit = modules.Find(m => m.Name == "Dcrit");
                // The check needs both modules; if either is missing, the module stays off.
                if (dmodx != null && dcrit != null)
                {
                    _dmodxRtModule = new DmodxRtModule(dmodx, blocks);
                    // With no "dcrit" value the limit is 0.0.
                    _dcrit = (float)dcrit.GetScalar("dcrit", 0.0);
                }
                // Starts with every entry null, and Apply fills them.
                _dmodx = new FloatMatrix[blocks];
            }

            public bool Enabled() => _dmodxRtModule != null;

            public void Apply(RtFrame preProcessingFrame, RtModelFrame resultFrame, int thread, int block)
            {
                var x = preProcessingFrame.GetMatrix(block);
                // Reuses the block's buffer when its width matches the pixel count; otherwise it
                // allocates a new 1-by-columns buffer. A block that shrinks from 512 to 300
                // columns gets a new buffer.
                var dmodx = _dmodx[block] is { } d && d.Columns == x.Columns ? d : _dmodx[block] = new FloatMatrix(1, x.Columns);
                // Call only when Enabled() is true, since the module is dereferenced without a
                // check.
                _dmodxRtModule!.ApplyIndex(x, dmodx, block, 0);
                var result = resultFrame.GetMatrix(block);
                for (int c = 0; c < x.Columns; c++)
                {
                    // Only values strictly above the limit get 0. With a limit of 2.5, a DmodX of
                    // 2.5 gives 1 and 2.6 gives 0.
                    result[0, c] = dmodx[0, c] > _dcrit ? 0 : 1;
                }
            }
        }
    }
}
