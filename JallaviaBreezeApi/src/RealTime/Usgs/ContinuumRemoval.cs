/*
 * Divides the values in one column of a dense column-major float matrix by a straight-line
 * continuum and writes the ratios into an output vector. The line can come from the averaged
 * shoulders of a feature, from two band positions, or from a convex hull. For the hull case, each
 * pair of consecutive hull points is passed to the two-position overload, so the hull segments are
 * stitched into one output. Wherever the continuum evaluates to zero, the ratio is written as 1.
 */
using System.Collections.Generic;
using MathNet.Numerics.LinearAlgebra;

namespace Jallavia.Breeze.Api.RealTime.Usgs
{
    using MathNet.Numerics.LinearAlgebra.Storage;

    public class ContinuumRemoval
    {
        /// <summary>
        /// Continuum removal with a straight line between the averaged left and right shoulders of the feature.
        /// </summary>
        public static void RemoveContinuum(Matrix<float> matrix, UsgsReference.AbstractFeature feature,
            Vector<float> continuumremoved, int p = 0, int pos = 0)
        {
            // The cast only works on dense column-major storage; column p starts at RowCount * p
            // in the flat array, e.g. RowCount 200 and p 3 give index 600.
            var data = ((DenseColumnMajorMatrixStorage<float>) matrix.Storage).Data;
            int offset = matrix.RowCount * p;

            float leftAvg = 0;
            for (int i = feature.LeftMinPos; i <= feature.LeftMaxPos; i++)
            {
                leftAvg += data[offset + i];
            }

            // The band range is inclusive, so LeftMinPos 10 and LeftMaxPos 12 average three
            // values.
            leftAvg /= feature.LeftMaxPos - feature.LeftMinPos + 1;

            float rightAvg = 0;
            for (int i = feature.RightMinPos; i <= feature.RightMaxPos; i++)
            {
                rightAvg += data[offset + i];
            }

            rightAvg /= feature.RightMaxPos - feature.RightMinPos + 1;

            // The continuum is the line through (LeftAvgwl, leftAvg) and (RightAvgwl, rightAvg),
            // so its slope is per wavelength unit, not per band.
            float di = (rightAvg - leftAvg) / (feature.RightAvgwl - feature.LeftAvgwl);
            float cn = leftAvg - di * feature.LeftAvgwl;

            var continuumremovedData = ((DenseVectorStorage<float>) continuumremoved.Storage).Data;
            var wave = feature.ContiuumWavelength;
            for (int i = feature.LeftMinPos; i <= feature.RightMaxPos; i++)
            {
                // The continuum is evaluated at the feature's wavelength table indexed by output
                // position, while the data is indexed by band, so both must line up across
                // LeftMinPos..RightMaxPos.
                var cont = di * wave[pos] + cn;
                // Writing 1 here avoids a division by zero.
                if (cont == 0)
                {
                    continuumremovedData[pos] = 1;
                }
                else
                {
                    continuumremovedData[pos] = data[offset + i] / cont;
                }

                pos++;
            }

        }

        /// <summary>
        /// Continuum removal with a straight line between two band positions.
        /// </summary>
        public static void RemoveContinuum(Matrix<float> data, int firstposition, int lastposition,
            Vector<float> continuumremoved, int p = 0, int pos = 0)
        {
            var globalData = ((DenseColumnMajorMatrixStorage<float>) data.Storage).Data;
            int offset = data.RowCount * p;

            float firstVal = globalData[offset + firstposition];
            float lastVal = globalData[offset + lastposition];
            // The slope is per band index, e.g. 0.4 at band 10 and 0.6 at band 20 give slope 0.02
            // and b 0.2, so band 15 has a continuum of 0.5.
            float slope = (lastVal - firstVal) / (lastposition - firstposition);

            float b = firstVal - slope * firstposition;

            for (int i = firstposition; i <= lastposition; i++)
            {
                float cont = slope * i + b;
                if (cont == 0)
                {
                    continuumremoved[pos] = 1;
                }
                else if (pos < continuumremoved.Count)
                {
                    // Positions past the end of the output are not written, but pos still
                    // advances.
                    continuumremoved[pos] = globalData[offset + i] / cont;
                }

                pos++;
            }

        }

        /// <summary>
        /// Continuum removal with a convex hull over the band range.
        /// </summary>
        public static void RemoveContinuumWithConvexHull(Matrix<float> data, int firstposition, int lastposition,
            Vector<float> continuumremoved, int p = 0)
        {
            // Nothing is written when the range starts past the last row; an end past the last row
            // is clamped.
            if (firstposition >= data.RowCount)
            {
                return;
            }

            if (lastposition >= data.RowCount)
            {
                lastposition = data.RowCount - 1;
            }

            var points = new List<ConvexHull.Point>();
            for (var i = firstposition; i <= lastposition; i++)
            {
                // X is the band index and Y is the value of column p at that band.
                points.Add(new ConvexHull.Point(i, data[i, p]));
            }

            var hull = ConvexHull.Compute(points);

            int pos = 0;
            // Each edge between consecutive hull points is removed as a straight line; pos
            // advances by the edge width, so the shared endpoint is written twice, e.g. hull X 0,
            // 5, 9 writes positions 0..5 and then 5..9.
            for (int i = 1; i < hull.Count; i++)
            {
                var length = hull[i].X - hull[i - 1].X;
                RemoveContinuum(data, hull[i - 1].X, hull[i].X, continuumremoved, p, pos);
                pos += length;
            }

            // The last output entry is forced to 1 whatever the segments wrote there.
            continuumremoved[continuumremoved.Count - 1] = 1;
        }
    }
}
