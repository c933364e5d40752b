/*
 * Subtracts the model's mean spectrum in place from each pixel column of a block's matrix. The
 * mean is read once from the setup when the module is built, and CleanUp drops it.
 */
using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime.Module
{
    /// <summary>
    /// Mean centering: subtracts the model's mean spectrum ("vector", one value per band) from
    /// every pixel spectrum.
    /// </summary>
    public class CenterRtModule : IRtModule
    {
        private float[] _mean;

        public CenterRtModule(RtModelParameters.RtModuleSetup setup, int blocks)
        {
            _mean = setup.GetVectorFloat("vector");
        }

        public void Apply(FloatMatrix xMatrix, int block)
        {
            var data = xMatrix.Data;
            int rows = xMatrix.Rows;
            // Data holds one pixel per column, stored column after column. For example, with 3
            // bands pixel 2 sits at indices 6 to 8, and each of those has _mean[0..2] subtracted.
            for (int start = 0; start < data.Length; start += rows)
            {
                for (int r = 0; r < rows; r++)
                {
                    data[start + r] -= _mean[r];
                }
            }
        }

        public override string ToString()
        {
            return "Center";
        }

        public void CleanUp()
        {
            _mean = [];
        }
    }
}
