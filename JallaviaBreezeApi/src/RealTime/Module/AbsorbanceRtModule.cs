using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime.Module
{
    /// <summary>
    /// Converts reflectance to absorbance, A = -log10(R). Values of 0 or less (pixels blanked by
    /// the saturation step or without signal) stay 0.
    /// </summary>
    public class AbsorbanceRtModule : IRtModule
    {
        public void Apply(FloatMatrix xMatrix, int block)
        {
            var data = xMatrix.Data;
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = data[i] > 0 ? -MathF.Log10(data[i]) : 0;
            }
        }

        public override string ToString()
        {
            return "Absorbance";
        }

        public void CleanUp()
        {
        }
    }

    /// <summary>
    /// Converts absorbance back to reflectance, R = 10^-A.
    /// </summary>
    public class AbsorbanceToReflectance : IRtModule
    {
        public void Apply(FloatMatrix xMatrix, int block)
        {
            var data = xMatrix.Data;
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = MathF.Pow(10, -data[i]);
            }
        }

        public override string ToString()
        {
            return "AbsorbanceToReflectance";
        }

        public void CleanUp()
        {
        }
    }
}
