/*
 * Smooths or differentiates each column of a matrix in place with a Savitzky-Golay convolution.
 * Every output value is a weighted sum over a window of left earlier and right later values, with
 * the weights either given directly or computed by CreateVector from a polynomial order and
 * derivative order. Version 1 zeroes the edges and filters only rows whose full window fits; any
 * other version pads each column by repeating its first and last values, so every row is filtered.
 * Each block has its own scratch buffer holding a copy of the current column, so the sums read
 * original values while the matrix is overwritten.
 */
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using MathNet.Numerics.LinearAlgebra;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime.Module
{
    public class SavitzkyGolayRtModule : IRtModule
    {
        /// <summary>
        /// One scratch buffer per block, so blocks processed in parallel never share a buffer;
        /// sized on first use and reallocated when a taller matrix arrives.
        /// </summary>
        private float[][] _rowValuesBlock;

        public SavitzkyGolayRtModule(int left, int right, float[] coefficients, int version, int blocks)
        {
            _rowValuesBlock = new float[blocks][];
            Left = left;
            Right = right;
            Coefficients = coefficients;
            Version = version;
        }

        public int Left { get; }
        public int Right { get; }
        public float[] Coefficients { get; private set; }
        public int Version { get; }

        public SavitzkyGolayRtModule(int left, int right, int polyOrder, int derivativeOrder, int version, int blocks) : this(left, right, CreateVector(left, right, polyOrder, derivativeOrder), version, blocks)
        {
        }

        /// <summary>
        /// The setup path defaults the version to 1, so a setup without a version uses the
        /// zero-edge variant.
        /// </summary>
        public SavitzkyGolayRtModule(RtModelParameters.RtModuleSetup setup, int blocks) : this(setup.GetScalarInt("left", 0), setup.GetScalarInt("right", 0), setup.GetVectorFloat("vector"), setup.GetScalarInt("version", 1), blocks)
        {
        }

        public void Apply(FloatMatrix xMatrix, int block)
        {

            // Version 1 ignores the padding and goes to ApplyWithZeros.
            if (Version == 1)
            {
                ApplyWithZeros(xMatrix, block);
            }
            else
            {
                int rows = xMatrix.Rows;
                int columnBytes = sizeof(float) * rows;
                int columns = xMatrix.Columns;
                int left = Left;
                int right = Right;
                float[] coefficients = Coefficients;
                // The buffer is allocated per block and reallocated when a matrix needs more room
                // than the current buffer holds.
                if (_rowValuesBlock[block] == null || _rowValuesBlock[block].Length < rows + left + right)
                {
                    _rowValuesBlock[block] = new float[rows + left + right];
                }
                // Data is laid out column after column, each column holding rows contiguous
                // values, which is why offset advances by rows per column.
                var xdata = xMatrix.Data;
                var rowValues = _rowValuesBlock[block];

                int offset = 0;
                int offsetRight = rows + left;
                for (int c = 0; c < columns; c++)
                {
                    // The column is copied into the middle of the buffer and both ends are padded;
                    // for rows 5, left 2 and right 2 the 9-entry buffer holds x0 x0 x0 x1 x2 x3 x4
                    // x4 x4.
                    Buffer.BlockCopy(xdata, offset * sizeof(float), rowValues, left * sizeof(float), columnBytes);
                    Array.Fill(rowValues, xdata[offset], 0, left);
                    Array.Fill(rowValues, xdata[offset + rows-1], offsetRight, right);
                    unsafe
                    {
                        fixed (float* f2 = rowValues, f1 = coefficients)
                        {
                            for (int r = 0; r < rows; r++)
                            {
                                float sum = 0;
                                // Output row r reads buffer entries r to r + coefficients.Length -
                                // 1. That stays inside the buffer only when coefficients has at
                                // most left + right + 1 entries; for r 0 in the example above it
                                // reads x0 x0 x0 x1 x2.
                                float* fs = f2 + r;
                                for (int i = 0; i < coefficients.Length; i++)
                                {
                                    sum += f1[i] * fs[i];
                                }
                                xdata[r + offset] = sum;
                            }
                        }
                    }

                    offset += rows;
                }
            }
        }
        /// <summary>
        /// Follows the same result path as Apply, but the dot product for each row uses AVX-512 or
        /// AVX2 when the processor has them and finishes leftover coefficients with the scalar
        /// loop. The vector parts add in a different order, so sums can differ from Apply in the
        /// last bits.
        /// </summary>
        public void ApplyWithSimd(FloatMatrix xMatrix, int block)
        {

            if (Version == 1)
            {
                ApplyWithZeros(xMatrix, block);
            }
            else
            {
                int rows = xMatrix.Rows;
                int columnBytes = sizeof(float) * rows;
                int columns = xMatrix.Columns;
                int left = Left;
                int right = Right;
                float[] coefficients = Coefficients;
                if (_rowValuesBlock[block] == null || _rowValuesBlock[block].Length < rows + left + right)
                {
                    _rowValuesBlock[block] = new float[rows + left + right];
                }
                var xdata = xMatrix.Data;
                var rowValues = _rowValuesBlock[block];

                int offset = 0;
                int offsetRight = rows + left;
                int coefficientsLength = coefficients.Length;
                for (int c = 0; c < columns; c++)
                {
                    Buffer.BlockCopy(xdata, offset * sizeof(float), rowValues, left * sizeof(float), columnBytes);
                    Array.Fill(rowValues, xdata[offset], 0, left);
                    Array.Fill(rowValues, xdata[offset + rows-1], offsetRight, right);
                    unsafe
                    {
                        fixed (float* f2 = rowValues, f1 = coefficients, ff = xdata)
                        {
                            for (int r = 0; r < rows; r++)
                            {
                                float sum = 0;
                                float* fs = f2 + r;
                                int i = 0;

                                if (Avx512F.IsSupported)
                                {
                                    var step = Vector512<float>.Count;
                                    for (; i <= coefficientsLength - step; i += step)
                                    {
                                        // Each step multiplies 16 coefficients with 16 window
                                        // values, then reduces each 256-bit half: two horizontal
                                        // adds leave the sum of a half's lower four lanes in
                                        // element 0 and of its upper four in element 4.
                                        var datavector = Avx512F.LoadVector512(f1 + i);
                                        var v = Avx512F.LoadVector512(fs + i);
                                        var multiply = Avx512F.Multiply(datavector, v);
                                        var sum1 = Avx512F.ExtractVector256(multiply, 0);
                                        var sum2 = Avx512F.ExtractVector256(multiply, 1);

                                        var tempSum = Avx.HorizontalAdd(sum1, sum1);
                                        tempSum = Avx.HorizontalAdd(tempSum, tempSum);

                                        var tempSum2 = Avx.HorizontalAdd(sum2, sum2);
                                        tempSum2 = Avx.HorizontalAdd(tempSum2, tempSum2);

                                        sum += tempSum.GetElement(0) + tempSum.GetElement(4) + tempSum2.GetElement(0) + tempSum2.GetElement(4);
                                    }
                                }
                                else if (Avx2.IsSupported)
                                {
                                    // With AVX2 the step is 8 values, and the same two horizontal
                                    // adds give the two four-lane sums in elements 0 and 4.
                                    var step = Vector256<float>.Count;
                                    for (; i <= coefficientsLength - step; i += step)
                                    {
                                        var datavector = Avx.LoadVector256(f1 + i);
                                        var v = Avx.LoadVector256(fs + i);
                                        var multiply = Avx.Multiply(datavector, v);

                                        var temp = Avx.HorizontalAdd(multiply, multiply);
                                        temp = Avx.HorizontalAdd(temp, temp);

                                        sum += temp.GetElement(0) + temp.GetElement(4);
                                    }
                                }
                                // Leftover coefficients are summed here, e.g. 3 of 11 after one
                                // 8-wide step, and so is every coefficient when no vector path
                                // runs.
                                for (; i < coefficientsLength; i++)
                                {
                                    sum += f1[i] * fs[i];
                                }
                                // Writing straight into the matrix does not disturb later rows,
                                // because the window reads only the buffer copy.
                                ff[r + offset] = sum;
                            }
                        }
                    }

                    offset += rows;
                }
            }
        }
        /// <summary>
        /// Filters only rows left to rows - right - 1 and sets the first left and last right rows
        /// of each column to zero. The buffer needs just rows entries because no padding is added.
        /// For rows 5, left 1 and right 1, rows 1 to 3 are filtered and rows 0 and 4 become 0.
        /// </summary>
        public void ApplyWithZeros(FloatMatrix xMatrix, int block)
        {

            int rows = xMatrix.Rows;
            int columnBytes = sizeof(float) * rows;
            int columns = xMatrix.Columns;
            int offsetRight = rows - Right;
            int left = Left;
            int right = Right;
            float[] coefficients = Coefficients;
            if (_rowValuesBlock[block] == null || _rowValuesBlock[block].Length < rows)
            {
                _rowValuesBlock[block] = new float[rows];
            }
            var xdata = xMatrix.Data;
            var rowValues = _rowValuesBlock[block];
            int offset = 0;
            for (int c = 0; c < columns; c++)
            {
                // The copy is taken before the edges are zeroed, so the sums still see the
                // original edge values.
                Buffer.BlockCopy(xdata, offset * sizeof(float), rowValues, 0, columnBytes);
                Array.Fill(xdata, 0, offset, left);
                Array.Fill(xdata, 0, offset + offsetRight, right);
                for (int i = left; i < offsetRight; i++)
                {
                    float sum = 0;
                    int endPoint = i + right + 1;
                    int coefficientsIndex = 0;
                    // Weight k multiplies rowValues[i - left + k], so the first weight belongs to
                    // the earliest value in the window.
                    for (int l = i - left; l < endPoint; l++)
                    {
                        sum += coefficients[coefficientsIndex] * rowValues[l];
                        coefficientsIndex++;
                    }
                    xdata[i + offset] = sum;
                }

                offset += rows;
            }
        }

        public override string ToString()
        {
            return "Savitzky-Golay";
        }

        /// <summary>
        /// Drops the weights and buffers; any Apply variant called after this throws
        /// NullReferenceException.
        /// </summary>
        public void CleanUp()
        {
            Coefficients = null;
            _rowValuesBlock = null;
        }

        /// <summary>
        /// Computes least-squares weights for window positions -usedLeft to usedRight. A is the
        /// normal-equation matrix whose entry (a, b) sums x^(a+b) over the window positions, and F
        /// picks the wanted coefficient. Solving A X = F gives a polynomial whose value at each
        /// position is that position's weight.
        /// </summary>
        public static float[] CreateVector(int usedLeft, int usedRight, int usedPolyOrder, int usedDerivativeOrder)
        {
            float[] allCoefficients = new float[usedLeft + usedRight + 1];

            // Implemented based on a forum post found here:
            // http://www.dsprelated.com/showmessage/73300/1.php
            var A = CreateMatrix.Dense<double>(usedPolyOrder + 1, usedPolyOrder + 1);
            int j;
            for (int i = 0; i <= usedPolyOrder * 2; i++)
            {
                // Fill the matrix column by column. Start with 1 in the corners...
                double am = i == 0 ? 1 : 0;

                // Add the x^m^ part...
                for (int iK = 1; iK <= usedRight; iK++)
                {
                    am += Math.Pow(iK, i);
                }

                // Add the -x^m^ part...
                for (int iK = 1; iK <= usedLeft; iK++)
                {
                    am += Math.Pow(-iK, i);
                }

                // Spread the value to the proper matrix elements...
                j = Math.Min(i, 2 * usedPolyOrder - i);
                // Every element whose row plus column equals i gets the same sum, so the k loop
                // walks that anti-diagonal; e.g. with order 1 and i 1 it writes A[0,1] and A[1,0].
                for (int k = -j; k <= j; k += 2)
                {
                    A[(i + k) / 2, (i - k) / 2] = am;
                }
            }

            var F = CreateMatrix.Dense<double>(usedPolyOrder + 1, 1);

            F[usedDerivativeOrder, 0] = 1;

            // Worked case: left 1, right 1, order 1 and derivative 0 give A = [[3,0],[0,2]], X =
            // [1/3, 0] and weights 1/3, 1/3, 1/3, a plain three-point mean.
            var X = A.Solve(F);
            int c = -usedLeft;
            int l = 0;
            while (c <= usedRight)
            {
                // Calculate the weight of each data point for a specific polyOrder.
                double sum = X[0, 0];
                double diff = c;
                // Evaluates X[0] + X[1]c + ... + X[p]c^p at window position c, keeping a running
                // power of c in diff.
                for (int m = 1; m <= usedPolyOrder; m++)
                {
                    sum += X[m, 0] * diff;
                    diff *= c;
                }
                allCoefficients[l] = (float)sum;
                c++;
                l++;
            }

            return allCoefficients;
        }
    }
}
