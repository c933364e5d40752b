/*
 * Runs a PLS regression on each block of a real-time frame. The inherited PreProcessingModules,
 * filled from the model's Forward list, transform the input matrix in order. The PLS module then
 * writes its predictions straight into the block's result matrix, and the reverse modules run over
 * those predictions. Result frames come from a pool of quantification model frames keyed by chunk,
 * and one real-time variable is registered for each name in the PLS setup's "variables" list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors.Property;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;
using Jallavia.Breeze.Api.RealTime.Holder;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method
{
    public class RtPlsModelModuleHolder : RtModelModuleHolder
    {
        private readonly RtModelFramePool _framePool;

        private readonly PlsRtModule _plsRtModule;

        private readonly List<IRtModule> _reverseModules = new List<IRtModule>();

        public RtPlsModelModuleHolder(Analyse analyse, RtModelParameters modelParameters, BandCount bandCount,
            LineWidth frameColumns, BandNames bandNames, int blocks, SegmentationList segmentations) 
            : base(analyse, modelParameters, bandCount, frameColumns, bandNames, blocks, segmentations)
        {
            RtModelParameters.RtModel model = modelParameters.Model;

            RtModelParameters.RtModuleSetup plsModuleSetup = model.Modules.GetModule("Pls");
            _plsRtModule = new PlsRtModule(plsModuleSetup);

            _framePool = new RtModelFramePool(
                frameColumns, blocks, analyse, BandNames, RtModelFrame.ModelFrameType.Quantification, 300);
            AddRealtimeVariables(plsModuleSetup, analyse.PropertyFactors);

            RtModelHolderHelper.AddModulesFromSetupList(model.Forward, PreProcessingModules, blocks);
            RtModelHolderHelper.AddModulesFromSetupList(model.Reverse, _reverseModules, blocks);
        }

        /// <summary>
        /// Each name must resolve to a PropertyFactor in the analysis, because its Min and Max are
        /// read. The loop index i gives the variable's position in the "variables" list; for
        /// example, the second name gets 1.
        /// </summary>
        private void AddRealtimeVariables(RtModelParameters.RtModuleSetup plsModuleSetup, PropertyFactorList propertyList)
        {
            List<string> variables = plsModuleSetup.GetStringArray("variables");
            for (int i = 0; i < variables.Count; i++)
            {
                PropertyFactor propertyFactor = (PropertyFactor)propertyList.GetByName(variables[i]);
                RealtimeVariables.Add(
                    new RtVariable(this, propertyFactor, variables[i], i, propertyFactor.Min, propertyFactor.Max)); 
            }
        }

        
        protected internal override sealed void ApplyLocal(RtFrame preProcessingFrame, RtModelFrame resultFrame, 
            BlockInfo blockInfo)
        {
            int block = blockInfo.Block;

            FloatMatrix matrix = preProcessingFrame.GetMatrix(block);

            for (int i = 0; i < PreProcessingModules.Count; i++)
            {
                PreProcessingModules[i].Apply(matrix, block);
            }

            FloatMatrix floatMatrix = resultFrame.GetMatrix(block);
            
            // There is no separate prediction frame here: predictions land in the result matrix,
            // which the reverse modules then modify.
            _plsRtModule.Apply(matrix, floatMatrix, blockInfo.Thread, block);

            for (int i = 0; i < _reverseModules.Count; i++)
            {
                ((IRtModuleWithReverse)_reverseModules[i]).ApplyReverse(floatMatrix);
            }
            
            // Saturation state is reset from the final result matrix, after the reverse modules
            // have run.
            blockInfo.ResetSaturated(floatMatrix);
        }

        protected internal sealed override IList<string> CreateBandNamesFromVariableNames(Analyse analyse,
            RtModelParameters modelParameter)
        {
            // Band names are not the raw "variables" entries but whatever
            // PropertyFactors.GetVariableNames returns for them.
            return analyse.PropertyFactors.GetVariableNames(analyse, 
                modelParameter.Model.Modules.GetModule("Pls").GetStringArray("variables"));
        }

        // Method to create a new frame to hold real-time result.
        public sealed override void PoolNewFrame(RtFrameStack frameStack, Frame frame, int chunk, int blocks)
        {
            frameStack.AddModelFrame(_framePool.Frame(chunk));
        }

        /// <summary>
        /// Base cleanup runs first. The reverse modules are then cleaned and the list emptied, and
        /// finally the frame pool and the PLS module are released.
        /// </summary>
        public override void CleanUp()
        {
            base.CleanUp();
            _reverseModules.ForEach(m => m.CleanUp());
            _reverseModules.Clear();
            _framePool.CleanUp();
            _plsRtModule.CleanUp();
        }
    }
}
