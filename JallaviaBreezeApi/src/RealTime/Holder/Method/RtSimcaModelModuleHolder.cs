/*
 * Classifies each pixel column against a set of SIMCA class models. For each block, SimcaRtModule
 * runs every class model over a fresh copy of the input. Each model's own forward modules
 * transform the copy, and its DModX module writes one distance per column into the prediction row
 * given by the model's position. SimcaClassificationRtModule then reads those rows, keeps only
 * distances below each model's critical limit, and writes the class of the smallest into row 0 of
 * the result, or 0 when none qualifies. Band names are the model names, in the same order.
 */
using System.Collections.Generic;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors.Category;
using Jallavia.Breeze.Api.Entry.Factors.Property;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;
using Jallavia.Breeze.Api.RealTime.Holder;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method
{
    /// <summary>
    /// Used for SIMCA models.
    /// </summary>
    public class RtSimcaModelModuleHolder : RtClassificationModelModuleHolder 
    {
        private readonly SimcaRtModule _simcaRtModule;

        private readonly SimcaClassificationRtModule _classificationRtModule;

        public RtSimcaModelModuleHolder(Analyse analyse, RtModelParameters modelParameter, BandCount bandCount,
            LineWidth frameColumns, BandNames bandNames, int blocks, ApplyTo applyTo, SegmentationList segmentations) 
            : base(analyse, modelParameter, bandCount, frameColumns, bandNames, blocks, segmentations)
        {
            // One ModelInSimca is created per entry in Models. List position is the prediction row
            // that each model writes and the classification module reads, so both modules rely on
            // Models being in the same order.
            _simcaRtModule = new SimcaRtModule(modelParameter, blocks);

            CategoryFactor categoryFactor = analyse.CategoryFactor;
            _classificationRtModule = new SimcaClassificationRtModule(categoryFactor, modelParameter, applyTo);

            RealtimeVariables.Add(new RtCategoryVariable(this, categoryFactor));
        }

        
        protected internal override sealed IList<string> CreateBandNamesFromVariableNames(Analyse analyse,
            RtModelParameters modelParameter)
        {
            IList<string> names = new List<string>();
            foreach (RtModelParameters.RtModel m in modelParameter.Models)
                names.Add(m.Name);

            return names;
        }

        
        protected internal override sealed void ApplyLocal(RtFrame preProcessingFrame, RtModelFrame resultFrame,
            BlockInfo blockInfo)
        {
            int thread = blockInfo.Thread;
            int block = blockInfo.Block;
            _simcaRtModule.Apply(preProcessingFrame.GetMatrix(block), PredictionFrame.GetMatrix(block), thread, block);
            _classificationRtModule.Apply(PredictionFrame.GetMatrix(block), resultFrame.GetMatrix(block),
                thread, block);
            blockInfo.ResetSaturated(resultFrame.GetMatrix(block));
        }

        public class SimcaRtModule : IRtModuleWithResult
        {
            /// <summary>
            /// Holds one scratch matrix per block, created on first use for that block with the
            /// input's shape; block must be below the blocks count given to the constructor.
            /// </summary>
            private FloatMatrix[] _xCopy;

            private readonly IList<ModelInSimca> _modelInSimcaList = new List<ModelInSimca>();

            public SimcaRtModule(RtModelParameters modelParameter, int blocks)
            {
                foreach (RtModelParameters.RtModel m in modelParameter.Models)
                    _modelInSimcaList.Add(new ModelInSimca(m, blocks));

                _xCopy = new FloatMatrix[blocks];
            }

            public void Apply(FloatMatrix xMatrix, FloatMatrix yMatrix, int thread, int block)
            {
                if (_xCopy[block] == null)
                    _xCopy[block] = new FloatMatrix(xMatrix.Rows, xMatrix.Columns);

                for (int index = 0; index < _modelInSimcaList.Count; ++index)
                {
                    // The copy is refreshed before every model because each model's forward
                    // modules change it in place; without this, the second model would see input
                    // already transformed by the first.
                    _xCopy[block].CopyFrom(xMatrix);
                    _modelInSimcaList[index].Apply(_xCopy[block], yMatrix, block, index);
                }
            }

            public void CleanUp()
            {
                // After cleanup _xCopy is null, so Apply must not be called again.
                MatrixHelper.CleanUp(in _xCopy);
                _xCopy = null;

                foreach(ModelInSimca m in _modelInSimcaList)
                    m.CleanUp();
            }
        }
        
        private class ModelInSimca
        {
            private readonly DmodxRtModule _dmodxRtModule;

            private readonly IList<IRtModule> _preProcessingModuleList = new List<IRtModule>();

            public ModelInSimca(RtModelParameters.RtModel model, int blocks)
            {
                RtModelHolderHelper.AddModulesFromSetupList(model.Forward, _preProcessingModuleList, blocks);

                _dmodxRtModule = new DmodxRtModule(model.Modules.GetModule("DmodX"), blocks);
            }

            public void Apply(FloatMatrix xMatrix, FloatMatrix yMatrix, int block, int index)
            {
                for (int i = 0; i < _preProcessingModuleList.Count; i++)
                    _preProcessingModuleList[i].Apply(xMatrix, block);

                // ApplyIndex receives the model's position, which selects the prediction row that
                // the DModX values go to.
                _dmodxRtModule.ApplyIndex(xMatrix, yMatrix, block, index);
            }

            public void CleanUp()
            {
                _dmodxRtModule.CleanUp();

                foreach (IRtModule m in _preProcessingModuleList)
                    m.CleanUp();
            }
        }
        
        public class SimcaClassificationRtModule : IRtModuleWithResult
        {
            /// <summary>
            /// Critical DModX limit per model, from the "Dcrit" setup with 0.0 as default. When
            /// applyTo is not ApplyTo.Object, every limit is float.MaxValue, so any finite distance
            /// passes.
            /// </summary>
            internal float[] DcritArray;
            /// <summary>
            /// Maps each model position to the category factor's class index for that model's name.
            /// </summary>
            internal int[] Map;

            public SimcaClassificationRtModule(CategoryFactor categoryFactor, RtModelParameters modelParameter,
                ApplyTo applyTo)
            {
                IList<RtModelParameters.RtModel> rtModelList = modelParameter.Models;
                DcritArray = new float[rtModelList.Count];
                Map = new int[rtModelList.Count];
                for (int i = 0; i < rtModelList.Count; i++)
                {
                    RtModelParameters.RtModel model = rtModelList[i];
                    double dcrit = model.Modules.GetModule("Dcrit").GetScalar("dcrit", 0.0);
                    DcritArray[i] = applyTo.Equals(ApplyTo.Object) ? (float)dcrit : float.MaxValue;
                    Map[i] = categoryFactor.GetClassIndex(model.Name);
                }
            }

            public void Apply(FloatMatrix xMatrix, FloatMatrix yMatrix, int thread, int block)
            {
                // For each column, the model with the smallest distance strictly below its limit
                // wins, and ties go to the earlier model. For example, limits [1.5, 2.0] and
                // distances [1.2, 0.8] give Map[1]; distances [1.6, 2.1] give 0.
                for (int col = 0; col < xMatrix.Columns; col++)
                {
                    int index = 0;
                    float dmodxMin = float.MaxValue;
                    for (int models = 0; models < DcritArray.Length; models++)
                    {
                        float dmodx = xMatrix.Get(models, col);
                        if (dmodx < DcritArray[models] && dmodx < dmodxMin)
                        {
                            index = Map[models];
                            dmodxMin = dmodx;
                        }
                    }

                    yMatrix.Put(0, col, index);
                }
            }

            public void CleanUp()
            {
                DcritArray = null;
                Map = null;
            }
        }
    }
}
