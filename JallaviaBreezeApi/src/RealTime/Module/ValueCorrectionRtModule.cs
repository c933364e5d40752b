/*
 * Repairs flagged pixels in each block, using a point list kept in ValueCorrectionPixels: listed
 * points are either zeroed or replaced by the mean of their positive neighbours. The flagged
 * points come from PixelMaskCalculator. SetLatestReferences runs it on the dark reference frames
 * whenever the white or dark reference object changes and adds the resulting mask to the shared
 * pixel set.
 */
using MathNet.Numerics.Statistics;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Holder;
using static Jallavia.Breeze.Api.Util.Measure.SpectralReference;
using Jallavia.Breeze.Api.Util.Matrix;
using Jallavia.Breeze.Api.Util.Raw;
using Jallavia.Breeze.Api.Util.References;
using System;

namespace Jallavia.Breeze.Api.RealTime.Module
{
    public class ValueCorrectionRtModule : IRtModule
    {
        public const int W = 0;
        public const int P = 1;
        public const double SpikeStdevTvalue = 4.891638482613603D;
        public const double StdevTvalue = 2.5758291030596365D;
        private readonly ValueCorrectionPixels _valueCorrectionPixels;
        private WhiteReference _latestWhiteReference;
        private DarkReference _latestDarkReference;

        public ValueCorrectionRtModule(ValueCorrectionPixels valueCorrectionPixels)
        {
            _valueCorrectionPixels = valueCorrectionPixels;
        }

        public void SetLatestReferences(RtReference references, int blocks, int cameraId)
        {
            var whiteReference = references.WhiteReference[cameraId];
            var darkReference = references.DarkReference[cameraId];

            // References are compared by identity, so a repeated call with the same objects does
            // no work. The mask is built only from the dark reference, so a change of the white
            // reference alone recomputes it from the same dark frames.
            if (_latestWhiteReference == whiteReference && _latestDarkReference == darkReference)
            {
                return;
            }

            if (darkReference != null)
            {
                var darkMatrix = PixelMaskCalculator.CalculatePixelMaskMatrix(darkReference.GetMatrix());
                _valueCorrectionPixels.AddFromFrame(new RtFrame(darkMatrix, blocks));
            }

            _latestWhiteReference = whiteReference;
            _latestDarkReference = darkReference;
        }

        public void Apply(FloatMatrix xMatrix, int block)
        {
            if (_valueCorrectionPixels.ApplyValueCorrection)
            {
                ValueCorrectionPixels.ValueCorrectionBlockInfo blockInfo = _valueCorrectionPixels.Block(block);
                var neighbours = _valueCorrectionPixels.Neighbours;
                int resetIndex = blockInfo.ResetIndex;
                var matrix = xMatrix.Matrix;
                var points = blockInfo.Point;
                // Each of the first ResetIndex points is set to 0 if it holds a positive value.
                for (int i = 0; i < resetIndex; i++)
                {
                    var point = points[i];
                    if (matrix[point[0], point[1]] > 0)
                    {
                        matrix[point[0], point[1]] = 0;
                    }
                }

                int index = blockInfo.Index;
                // The first Index points get the mean of the positive values at their neighbour
                // rows in the same column, e.g. neighbours 10, 0 and 14 give 12, and 0 when none
                // is positive. Both loops start at point 0, and writes happen in place, so a value
                // corrected earlier in the list can feed a later one.
                for (int i = 0; i < index; i++)
                {
                    var point = points[i];
                    int validNeighbours = 0;
                    float newValue = 0f;
                    var npoints = neighbours[point[0]];
                    int r = point[1];
                    for (int i1 = 0; i1 < npoints.Length; i1++)
                    {
                        float preValue = matrix[npoints[i1], r];
                        if (preValue > 0)
                        {
                            newValue += preValue;
                            validNeighbours++;
                        }
                    }

                    matrix[point[0], r] = validNeighbours > 0 ? newValue / validNeighbours : 0;
                }
            }

        }

        public override string ToString()
        {
            return "ValueCorrection";
        }

        public void CleanUp()
        {
        }

        public class PixelMaskCalculator
        {
            public static FloatMatrix CalculatePixelMaskMatrix(FloatMatrix[] darkMatrix)
            {
                return CalculatePixelMatrix(darkMatrix, StdevTvalue, 9.783276965227206D);
            }

            /// <summary>
            /// Builds a mask from dark frames. For each element it takes the mean and sample
            /// standard deviation over the frames, then divides the deviation by its row mean to
            /// get a relative error. The mask is set to 1 where the element's mean lies more than
            /// tValue2 row standard deviations from the row mean. It is also set to 1 where the
            /// mean lies more than tValue from the row mean and the element has either zero
            /// deviation or a relative error above tValue.
            /// </summary>
            internal static FloatMatrix CalculatePixelMatrix(FloatMatrix[] matrixArray, double tValue, double tValue2)
            {
                var meanCalc = new AverageFloatMatrix(matrixArray);
                var stdev = new FloatMatrix(meanCalc.Rows, meanCalc.Columns);
                foreach (var matrix in matrixArray)
                {
                    stdev.Addi(
                        MatrixFunctions.
                        Powi(matrix.Sub(meanCalc), 2f));
                }

                // The sample deviation divides by n - 1; e.g. frames 4, 6 and 8 give mean 6, a
                // squared sum of 8 and a deviation of 2.
                stdev.Divi(matrixArray.Length - 1);
                MatrixFunctions.Sqrti(stdev);
                var mean = meanCalc.RowMeans();
                var stderrMatrix = stdev.DivColumnVector(mean);
                bool[] validMaxStderr = CalculateStderrVariance(stderrMatrix);
                var pixelMask = new FloatMatrix(meanCalc.Rows, meanCalc.Columns);


                // preSum becomes the sample variance of the frame means along row i around that
                // row's mean.
                for (int i = 0; i < meanCalc.Rows; i++)
                {
                    double preSum = 0;
                    for (int j = 0; j < meanCalc.Columns; j++)
                    {
                        preSum += Math.Pow(meanCalc.Get(i, j) - mean.Data[i], 2);
                    }

                    preSum /= (meanCalc.Columns - 1);
                    double stdevDouble = Math.Sqrt(preSum);
                    for (int j = 0; j < meanCalc.Columns; j++)
                    {
                        // NaN relative errors are skipped, and so are columns whose relative error
                        // is the same in every row.
                        if (double.IsNaN(stderrMatrix.Get(i, j)))
                        {
                            continue;
                        }
                        if (!validMaxStderr[j])
                        {
                            continue;
                        }

                        double diff = Math.Abs(meanCalc.Get(i, j) - mean.Data[i]);
                        if (diff > tValue2 * stdevDouble)
                        {
                            pixelMask.Put(i, j, 1);
                        }
                        if (diff > tValue)
                        {
                            if (stdev.Get(i, j) == 0 || stderrMatrix.Get(i, j) > tValue)
                            {
                                pixelMask.Put(i, j, 1);
                            }
                        }
                    }
                }

                return pixelMask;
            }

            /// <summary>
            /// Marks column j as usable when at least one pair of adjacent rows differs; a column
            /// of identical values, or a single-row matrix, stays false.
            /// </summary>
            private static bool[] CalculateStderrVariance(FloatMatrix stderrMatrix)
            {
                var validMaxStderr = new bool[stderrMatrix.Columns];
                for (int j = 0; j < stderrMatrix.Columns; j++)
                {
                    for (int i = 1; i < stderrMatrix.Rows; i++)
                    {
                        if (stderrMatrix.Get(i - 1, j) != stderrMatrix.Get(i, j))
                        {
                            validMaxStderr[j] = true;
                            break;
                        }
                    }
                }

                return validMaxStderr;
            }
        }
    }
}
