/*
 * Classifies each block of a real-time frame with a PLS-DA model. Forward modules from the model
 * setup transform the input matrix, the PLS module predicts into this block's matrix of the shared
 * PredictionFrame, and the reverse modules then run over that prediction. When the outlier module
 * is enabled it fills the result matrix first and the PLS-DA module appends its classification to
 * it; otherwise the PLS-DA module writes the result on its own. The two cut-offs are read as
 * invariant-culture strings and set through RtDataFormat.ToNumberFloat.
 */
using System.Collections.Generic;
using System.Globalization;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.RealTime.Holder;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method
{
    
    public class RtPlsDaModelModuleHolder : RtClassificationModelModuleHolder
    {
        private readonly PlsRtModule _plsRtModule;

        /// <summary>
        /// Built from the category factor and both the "Pls" and "PlsDA" setups; it owns the
        /// cut-off values that the string properties expose.
        /// </summary>
        private readonly PlsDaRtModule _plsDaRtModule;

        private readonly RtPcaModelModuleHolder.OutlierRtModule _outlierRtModule;

        /// <summary>
        /// Filled from the model's Reverse list; ApplyLocal casts each entry to
        /// IRtModuleWithReverse, so an entry that does not implement it throws InvalidCastException
        /// there.
        /// </summary>
        private readonly List<IRtModule> _reverseModules = new List<IRtModule>();

        public RtPlsDaModelModuleHolder(Analyse analyse, RtModelParameters modelParameter, BandCount bandCount,
            LineWidth frameColumns, BandNames bandNames, int blocks, SegmentationList segmentations)
            : base(analyse, modelParameter, bandCount, frameColumns, bandNames, blocks, segmentations)
        {
            RtModelParameters.RtModel model = modelParameter.Model;

            RtModelParameters.RtModuleSetup plsModuleSetup = model.Modules.GetModule("Pls");
            _plsRtModule = new PlsRtModule(plsModuleSetup);

            Entry.Factors.Category.CategoryFactor categoryFactor = analyse.CategoryFactor;
            _plsDaRtModule = new PlsDaRtModule(categoryFactor, plsModuleSetup, model.Modules.GetModule("PlsDA"));

            // Forward modules go into the inherited PreProcessingModules list, which ApplyLocal
            // runs in list order before the PLS step.
            RtModelHolderHelper.AddModulesFromSetupList(model.Forward, PreProcessingModules, blocks);
            RtModelHolderHelper.AddModulesFromSetupList(model.Reverse, _reverseModules, blocks);

            _outlierRtModule = new RtPcaModelModuleHolder.OutlierRtModule(analyse, model.Modules, frameColumns, blocks);

            RealtimeVariables.Add(new Util.Variable.RtCategoryVariable(this, categoryFactor));
        }

        public string CutOffLow
        {
            // Invariant culture keeps the decimal separator a period, for example 0.5 as "0.5",
            // whatever the machine's locale.
            get { return _plsDaRtModule.CutOffLow.ToString(CultureInfo.InvariantCulture); }
            set { _plsDaRtModule.CutOffLow = RtDataFormat.ToNumberFloat(value); }
        }

        public string CutOffHigh
        {
            get { return _plsDaRtModule.CutOffHigh.ToString(CultureInfo.InvariantCulture); }
            set { _plsDaRtModule.CutOffHigh = RtDataFormat.ToNumberFloat(value); }
        }

        
        protected internal override sealed void ApplyLocal(RtFrame preProcessingFrame, RtModelFrame resultFrame, BlockInfo blockInfo)
        {
            int thread = blockInfo.Thread;
            int block = blockInfo.Block;

            FloatMatrix preProcessingMatrix = preProcessingFrame.GetMatrix(block);

            for (int i = 0; i < PreProcessingModules.Count; i++)
            {
                PreProcessingModules[i].Apply(preProcessingMatrix, block);
            }

            FloatMatrix predictionMatrix = PredictionFrame.GetMatrix(block);

            _plsRtModule.Apply(preProcessingMatrix, predictionMatrix, thread, block);

            for (int i = 0; i < _reverseModules.Count; i++)
            {
                ((IRtModuleWithReverse)_reverseModules[i]).ApplyReverse(predictionMatrix);
            }

            // Enabled is checked on each call, so blocks can take different branches; in the
            // outlier branch the outlier module writes the result matrix before PLS-DA appends to
            // it.
            if (_outlierRtModule.Enabled())
            {
                _outlierRtModule.Apply(preProcessingFrame, resultFrame, thread, block);
                _plsDaRtModule.Append(predictionMatrix, resultFrame.GetMatrix(block));
            }
            else
            {
                FloatMatrix resultMatrix = resultFrame.GetMatrix(block);
                
                _plsDaRtModule.Apply(predictionMatrix, resultMatrix, thread, block);
            }

            blockInfo.ResetSaturated(resultFrame.GetMatrix(block));
        }

        protected internal sealed override IList<string> CreateBandNamesFromVariableNames(Analyse analyse, RtModelParameters modelParameter)
        {
            return modelParameter.Model.GetModule("Pls").GetStringArray("variables");
        }

        public override void CleanUp()
        {
            base.CleanUp();
            _plsRtModule.CleanUp();
            _plsDaRtModule.CleanUp();
        }
    }
}
