/*
 * Classifies each pixel by where its pair of principal-component scores falls in a plot divided by
 * curves. The constructor reads the projection, the two score axes and the area-to-class map from
 * the model, gives each block its own score buffer, and registers the forward pretreatment. For
 * each block, ApplyLocal pretreats the pixels in place, projects them into that block's score
 * buffer, and then looks up an area and a class for every column. The class goes into row 0 of the
 * result, and CleanUp releases the projection module after the base resources.
 */
using System.Collections.Generic;
using System.Linq;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Arc;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method
{
    /// <summary>
    /// Classifies in a score plot: each pixel's scores of the "TPred" components "x" and "y"
    /// (Base module, default t1 and t2) fall in one of the areas the curves cut the plot into, and
    /// the class whose extra info names that area is the result. Areas no class names give the
    /// not-included class.
    /// </summary>
    public class RtCurveSeparationModuleHolder : RtClassificationModelModuleHolder
    {
        /// <summary>
        /// Projects pretreated pixels onto the "TPred" loadings; its output fills the per-block
        /// score buffers.
        /// </summary>
        private readonly TPredRtModule _tPredRtModule;

        private readonly CurveAreas _curveAreas;

        private readonly CurveFactor _curveFactor;

        /// <summary>
        /// Row of the score buffer read as the horizontal axis. It must be below the component
        /// count, which is the number of columns of "P".
        /// </summary>
        private readonly int _xComponent;

        /// <summary>
        /// Row of the score buffer read as the vertical axis. The same bound applies as for the
        /// horizontal axis.
        /// </summary>
        private readonly int _yComponent;

        /// <summary>
        /// A negative no-class index is clamped to 0, so an index of -1 yields class 0.
        /// </summary>
        private readonly int _noClass;

        // One score matrix per block, components by pixels.
        private readonly FloatMatrix[] _scores;

        public RtCurveSeparationModuleHolder(Analyse analyse, RtModelParameters modelParameter, BandCount bandCount,
            LineWidth frameColumns, BandNames bandNames, int blocks, SegmentationList segmentations)
            : base(analyse, modelParameter, bandCount, frameColumns, bandNames, blocks, segmentations)
        {
            RtModelParameters.RtModel model = modelParameter.Model;
            RtModelParameters.RtModuleSetup tPred = model.GetModule("TPred");
            _tPredRtModule = new TPredRtModule(tPred);
            RtModelParameters.RtModuleSetup setup = model.GetModule("Base");
            _xComponent = setup.GetScalarInt("x", 0);
            _yComponent = setup.GetScalarInt("y", 1);
            _curveAreas = new CurveAreas(model);
            _curveFactor = new CurveFactor(analyse.CategoryFactor);
            _noClass = System.Math.Max(analyse.CategoryFactor.GetNoClassIndex(), 0);

            // Each score buffer has one row per component and one column per frame column.
            int components = tPred.GetMatrix("P").Columns;
            // Indexed by block number, so each block writes only its own buffer.
            _scores = Enumerable.Range(0, blocks).Select(_ => new FloatMatrix(components, frameColumns.Value))
                .ToArray();

            RealtimeVariables.Add(new RtCategoryVariable(this, analyse.CategoryFactor));
            // The forward modules are appended in setup order, and ApplyLocal runs them in that
            // list order.
            RtModelHolderHelper.AddModulesFromSetupList(model.Forward, PreProcessingModules, blocks);
        }

        protected internal override sealed IList<string> CreateBandNamesFromVariableNames(Analyse analyse,
            RtModelParameters modelParameter)
        {
            return modelParameter.Models.Select(model => model.Name).ToList();
        }

        protected internal override sealed void ApplyLocal(RtFrame preProcessingFrame, RtModelFrame resultFrame,
            BlockInfo blockInfo)
        {
            int block = blockInfo.Block;
            // The block's matrix is pretreated in place, so the projection below sees the
            // pretreated values.
            FloatMatrix matrix = preProcessingFrame.GetMatrix(block);
            for (int i = 0; i < PreProcessingModules.Count; i++)
                PreProcessingModules[i].Apply(matrix, block);

            FloatMatrix scores = _scores[block];
            _tPredRtModule.Apply(matrix, scores, blockInfo.Thread, block);

            FloatMatrix results = resultFrame.GetMatrix(block);
            for (int i = 0; i < matrix.Columns; i++)
            {
                // Uses only the two chosen rows of this column's scores.
                int area = _curveAreas.GetArea(scores[_xComponent, i], scores[_yComponent, i]);
                // An area with no class entry falls back to the not-included class. For example,
                // if area 3 has no class entry, the pixel gets _noClass.
                results[0, i] = _curveFactor.TryGetValue(area, out int cls) ? cls : _noClass;
            }
        }

        public override void CleanUp()
        {
            base.CleanUp();
            // Runs after the base clean-up.
            _tPredRtModule.CleanUp();
        }
    }
}
