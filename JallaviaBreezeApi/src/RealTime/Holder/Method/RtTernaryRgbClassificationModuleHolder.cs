/*
 * Merges, column by column, the classes that three other analyses assigned into one code from 0 to
 * 7, written into row 0 of this model's result block. The constructor reads those analyses' uids
 * and their accepted class id sets from the model's "Base" module. PreProcessingFrame stores the
 * frame stack so that ApplyLocal can read the other analyses' model frames from it. It must
 * therefore run before ApplyLocal on the same stack. CleanUp drops the stored stack.
 */
using MathNet.Numerics.LinearAlgebra;
using NumSharp.Utilities;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.Entry.Factors;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;
using Jallavia.Breeze.Api.RealTime.Holder;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method
{
    public class RtTernaryRgbClassificationModuleHolder : RtClassificationModelModuleHolder
    {
        private readonly string _analyseUid1;
        private readonly string _analyseUid2;
        private readonly string _analyseUid3;
        private readonly Hashset<int> _classes1;
        private readonly Hashset<int> _classes2;
        private readonly Hashset<int> _classes3;
        public RtTernaryRgbClassificationModuleHolder(Analyse analyse, RtModelParameters modelParameter, BandCount bandCount,
            LineWidth frameColumns, BandNames bandNames, int blocks, SegmentationList segmentations) :
            base(analyse, modelParameter, bandCount, frameColumns, bandNames, blocks, segmentations)
        {
            var baseModule = modelParameter.Model.GetModule("Base");
            _analyseUid1 = baseModule.GetString("analyseUid1");
            _classes1 = new Hashset<int>(baseModule.GetVectorInt("class1ids"));
            _analyseUid2 = baseModule.GetString("analyseUid2");
            _classes2 = new Hashset<int>(baseModule.GetVectorInt("class2ids"));
            _analyseUid3 = baseModule.GetString("analyseUid3");
            _classes3 = new Hashset<int>(baseModule.GetVectorInt("class3ids"));

            // Publishes the merged code through the analysis' category factor.
            RealtimeVariables.Add(new RtCategoryVariable(this, analyse.CategoryFactor));
        }

        protected override bool ShouldCopyIntoFrame => false;

        protected internal override IList<string> CreateBandNamesFromVariableNames(Analyse analyse, RtModelParameters modelParameter)
        {
            // One band per model name in the parameters, not per variable.
            return modelParameter.Models.Select(model => model.Name).ToList();
        }

        /// <summary>
        /// Set in PreProcessingFrame and cleared in CleanUp; ApplyLocal reads it, so a call before
        /// PreProcessingFrame fails on null.
        /// </summary>
        private RtFrameStack _frameStack;
        protected override RtFrame PreProcessingFrame(RtFrameStack frameStack)
        {
            _frameStack = frameStack;
            return base.PreProcessingFrame(frameStack);
        }
        protected internal override void ApplyLocal(RtFrame _, RtModelFrame resultFrame, BlockInfo blockInfo)
        {
            // The three source analyses' model frames must already be on this stack for the same
            // block.
            var class1M = _frameStack.ModelFrame(_analyseUid1).GetMatrix(blockInfo.Block).Matrix;
            var class2M = _frameStack.ModelFrame(_analyseUid2).GetMatrix(blockInfo.Block).Matrix;
            var class3M = _frameStack.ModelFrame(_analyseUid3).GetMatrix(blockInfo.Block).Matrix;
            var rgbM = resultFrame.GetMatrix(blockInfo.Block).Matrix;

            // Only row 0 is read and written, and the column count comes from the first source, so
            // the other matrices need at least that many columns.
            for (var c = 0; c < class1M.ColumnCount; c++)
            {
                // Casting to int drops any fractional part before the class id is looked up.
                var class1 = (int)class1M[0, c];
                var class2 = (int)class2M[0, c];
                var class3 = (int)class3M[0, c];

                var containsClass1 = _classes1.Contains(class1);
                var containsClass2 = _classes2.Contains(class2);
                var containsClass3 = _classes3.Contains(class3);
                // Mapping: all three match gives 7, first and second 6, first and third 5, first
                // alone 3, second and third 4, second alone 2, third alone 1, none 0; e.g. classes
                // in sets 1 and 3 only give 5.
                rgbM[0, c] = containsClass1 switch
                {
                    true when containsClass2 && containsClass3 => 7,
                    true when containsClass2 => 6,
                    true when containsClass3 => 5,
                    true => 3,
                    _ => containsClass2 switch
                    {
                        true when containsClass3 => 4,
                        true => 2,
                        _ => containsClass3 ? 1 : 0
                    }
                };
            }
        }
        public override void CleanUp()
        {
            base.CleanUp();
            // Releases the stored stack so the holder no longer keeps it alive.
            _frameStack = null;
        }
    }
}
