using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime.Module
{
    /// <summary>
    /// Standard normal variate: each pixel spectrum (column) gets its mean subtracted and is divided
    /// by its standard deviation over the bands.
    /// </summary>
    public class SnvRtModule : IRtModule
    {
        public void Apply(FloatMatrix xMatrix, int block)
        {
            var data = xMatrix.Data;
            int rows = xMatrix.Rows;
            for (int c = 0, start = 0; c < xMatrix.Columns; c++, start += rows)
            {
                double sum = 0, sumSq = 0;
                for (int i = start; i < start + rows; i++)
                {
                    sum += data[i];
                    sumSq += (double)data[i] * data[i];
                }

                double mean = sum / rows;
                double std = rows > 1 ? Math.Sqrt(Math.Max(0, (sumSq - sum * mean) / (rows - 1))) : 0;
                // A flat spectrum has no spread and becomes all zeros.
                float scale = std > 0 ? (float)(1 / std) : 0f;
                for (int i = start; i < start + rows; i++)
                {
                    data[i] = (float)(data[i] - mean) * scale;
                }
            }
        }

        public void CleanUp()
        {
        }

        public override string ToString()
        {
            return "SNV";
        }

    }
}
