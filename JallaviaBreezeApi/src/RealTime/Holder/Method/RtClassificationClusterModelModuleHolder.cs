/*
 * Classifies each pixel of a block by its nearest centroid. ApplyLocal first runs the pretreatment
 * modules on the block's matrix in place. It then compares every pixel column with every centroid
 * column and writes the winning cluster number into row 0 of the result block.
 */
using System.Collections.Generic;
using System.Linq;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Worker;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Breeze.Api.Util.Variable;

namespace Jallavia.Breeze.Api.RealTime.Holder.Method
{
    /// <summary>
    /// Assigns each pretreated pixel spectrum to the nearest cluster centre (squared Euclidean
    /// distance) of the KMeans model: the "Centroids" matrix of the Base module, one column per
    /// cluster. The class is the 1-based cluster number, as KMeans numbers its predictions.
    /// </summary>
    public class RtClassificationClusterModelModuleHolder : RtClassificationModelModuleHolder
    {
        /// <summary>
        /// Bands x clusters, column-major: centroid k sits at Data[bands * k] up to Data[bands * k
        /// + bands - 1].
        /// </summary>
        private readonly FloatMatrix _centroids;

        public RtClassificationClusterModelModuleHolder(Analyse analyse, IList<IRtModule> pretreatments,
            RtModelParameters modelParameter, BandCount bandCount, LineWidth frameColumns, BandNames bandNames,
            int blocks, SegmentationList segmentations)
            : base(analyse, modelParameter, bandCount, frameColumns, bandNames, blocks, segmentations)
        {
            _centroids = modelParameter.Model.GetModule("Base").GetMatrix("Centroids");
            RealtimeVariables.Add(new RtCategoryVariable(this, analyse.CategoryFactor));
            // Null pretreatments leave the list unchanged.
            if (pretreatments != null)
                PreProcessingModules.AddRange(pretreatments);
        }

        protected internal override sealed IList<string> CreateBandNamesFromVariableNames(Analyse analyse,
            RtModelParameters modelParameter)
        {
            // One band name per model in modelParameter.Models, in their order.
            return modelParameter.Models.Select(model => model.Name).ToList();
        }

        protected internal override sealed void ApplyLocal(RtFrame preProcessingFrame, RtModelFrame resultFrame,
            BlockInfo blockInfo)
        {
            int block = blockInfo.Block;
            FloatMatrix matrix = preProcessingFrame.GetMatrix(block);
            // The pretreatments overwrite the block of preProcessingFrame, so the frame loses its
            // input values.
            for (int i = 0; i < PreProcessingModules.Count; i++)
                PreProcessingModules[i].Apply(matrix, block);

            float[] xs = matrix.Data;
            float[] centroids = _centroids.Data;
            int rows = matrix.Rows;
            int bands = _centroids.Rows;
            FloatMatrix results = resultFrame.GetMatrix(block);
            for (int col = 0; col < matrix.Columns; col++)
            {
                // Pixel col starts at rows * col. Only its first bands values are compared, where
                // bands is the centroids' row count.
                int start = rows * col;
                int best = 0;
                float bestDistance = float.MaxValue;
                for (int k = 0; k < _centroids.Columns; k++)
                {
                    float distance = 0;
                    for (int b = 0; b < bands; b++)
                    {
                        float d = xs[start + b] - centroids[bands * k + b];
                        distance += d * d;
                    }
                    // The strict comparison keeps the lowest-numbered cluster on ties, e.g.
                    // distances 4, 1, 1 give best = 2. A NaN distance never wins, and if every
                    // distance is NaN, or there are no centroids, best stays 0.
                    if (distance < bestDistance)
                    {
                        bestDistance = distance;
                        best = k + 1;
                    }
                }
                results[0, col] = best;
            }
        }
    }
}
