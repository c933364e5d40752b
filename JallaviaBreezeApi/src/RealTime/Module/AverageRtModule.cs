using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime.Module
{
    /// <summary>
    /// Sums the spectra of every pixel of the frames it is applied to, per block so that the
    /// workers of different blocks never share a sum, and gives their average spectrum.
    /// </summary>
    public class AverageRtModule : IRtModule
    {
        private readonly double[]?[] _sums;
        private readonly long[] _counts;

        public AverageRtModule(int blocks)
        {
            _sums = new double[blocks][];
            _counts = new long[blocks];
        }

        public void Apply(FloatMatrix xMatrix, int block)
        {
            int rows = xMatrix.Rows;
            var sum = _sums[block];
            if (sum == null || sum.Length != rows)
            {
                sum = _sums[block] = new double[rows];
                _counts[block] = 0;
            }

            var data = xMatrix.Data;
            for (int c = 0, start = 0; c < xMatrix.Columns; c++, start += rows)
            {
                for (int r = 0; r < rows; r++)
                {
                    sum[r] += data[start + r];
                }
            }
            _counts[block] += xMatrix.Columns;
        }

        /// <returns>The average spectrum of all pixels so far, or null when nothing was added.</returns>
        public float[]? CalculateAverage()
        {
            long count = _counts.Sum();
            var first = _sums.FirstOrDefault(s => s != null);
            if (count == 0 || first == null)
            {
                return null;
            }

            var average = new float[first.Length];
            for (int r = 0; r < average.Length; r++)
            {
                double total = 0;
                foreach (var sum in _sums)
                {
                    total += sum?[r] ?? 0;
                }
                average[r] = (float)(total / count);
            }
            return average;
        }

        public void Clear()
        {
            Array.Clear(_sums);
            Array.Clear(_counts);
        }

        public void CleanUp() => Clear();

        public override string ToString()
        {
            return "Average";
        }

        /// <summary>
        /// A holder that averages the frames it produces once a module is set.
        /// </summary>
        public interface IAverageRtModuleHolder
        {
            void SetAverageRtModule(AverageRtModule averageRtModule);
        }
    }
}
