using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime.Module
{
    /// <summary>
    /// Gap derivative along the bands, repeated "order" times (default 1): band i becomes
    /// x[i + gap] - x[i] ("gap" default 1); the last gap bands, which have no partner, become 0.
    /// </summary>
    public class DerivateRtModule : IRtModule
    {
        private readonly int _gap;
        private readonly int _order;
        private readonly float[]?[] _spectrum;

        public DerivateRtModule(RtModelParameters.RtModuleSetup setup, int blocks)
        {
            _gap = Math.Max(1, setup.GetScalarInt("gap", 1));
            _order = Math.Max(1, setup.GetScalarInt("order", 1));
            _spectrum = new float[blocks][];
        }

        public void Apply(FloatMatrix xMatrix, int block)
        {
            var data = xMatrix.Data;
            int rows = xMatrix.Rows;
            // One spectrum copy per block, since the workers of different blocks run at once.
            var x = _spectrum[block] is { } s && s.Length == rows ? s : _spectrum[block] = new float[rows];
            for (int start = 0; start < data.Length; start += rows)
            {
                for (int o = 0; o < _order; o++)
                {
                    Array.Copy(data, start, x, 0, rows);
                    for (int r = 0; r < rows; r++)
                    {
                        data[start + r] = r + _gap < rows ? x[r + _gap] - x[r] : 0;
                    }
                }
            }
        }

        public override string ToString()
        {
            return "Derivative";
        }

        public void CleanUp()
        {
            Array.Clear(_spectrum);
        }
    }
}
