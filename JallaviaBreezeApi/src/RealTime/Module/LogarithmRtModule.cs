using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime.Module
{
    /// <summary>
    /// Base-10 logarithm of every value; values of 0 or less (blanked pixels) stay 0.
    /// </summary>
    public class LogarithmRtModule : IRtModule
    {
        public void Apply(FloatMatrix xMatrix, int block)
        {
            var data = xMatrix.Data;
            for (int i = 0; i < data.Length; i++)
            {
                data[i] = data[i] > 0 ? MathF.Log10(data[i]) : 0;
            }
        }

        public override string ToString()
        {
            return "Log";
        }

        public void CleanUp()
        {
        }
    }
}
