using System.Collections.Generic;
using System.Linq;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method
{
    /// <summary>
    /// Classifies each pixel by the slice its value falls in: the value is row "variable" (Base
    /// module, default 0) of the pretreated spectrum, and the slices are the "slices" vector read
    /// as from/to pairs. As in DataSlicingDescriptor the first slice holding the value wins, From
    /// included and To excluded, classes count from 1 and 0 means no slice.
    /// </summary>
    public class RtDataSlicingClassificationModuleHolder : RtClassificationModelModuleHolder
    {
        public record DataSlices(float From, float To);

        private readonly int _variable;

        public List<DataSlices> Slices { get; } = new();

        public RtDataSlicingClassificationModuleHolder(Analyse analyse, IList<IRtModule> pretreatments,
            RtModelParameters modelParameter, BandCount bandCount, LineWidth frameColumns, BandNames bandNames,
            int threads, int blocks, SegmentationList segmentations)
            : base(analyse, modelParameter, bandCount, frameColumns, bandNames, blocks, segmentations)
        {
            RtModelParameters.RtModuleSetup setup = modelParameter.Model.GetModule("Base");
            _variable = setup.GetScalarInt("variable", 0);
            float[] slices = setup.HasVector("slices") ? setup.GetVectorFloat("slices") : [];
            for (int i = 0; i + 1 < slices.Length; i += 2)
                Slices.Add(new DataSlices(slices[i], slices[i + 1]));

            RealtimeVariables.Add(new RtCategoryVariable(this, analyse.CategoryFactor));
            if (pretreatments != null)
                PreProcessingModules.AddRange(pretreatments);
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
            var matrix = preProcessingFrame.GetMatrix(block);
            for (int i = 0; i < PreProcessingModules.Count; i++)
                PreProcessingModules[i].Apply(matrix, block);

            var results = resultFrame.GetMatrix(block);
            for (int col = 0; col < matrix.Columns; col++)
            {
                float value = matrix[_variable, col];
                float cls = 0;
                for (int i = 0; i < Slices.Count; i++)
                {
                    if (value >= Slices[i].From && value < Slices[i].To)
                    {
                        cls = i + 1;
                        break;
                    }
                }
                results[0, col] = cls;
            }
        }
    }
}
