using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime.Module
{
    /// <summary>
    /// Continuum removal: every pixel spectrum is divided by its continuum, the upper convex hull
    /// over the band positions ("wavelengths" vector, band indices when the setup has none), so
    /// absorption features show as dips below 1.
    /// </summary>
    public class ContinuumRemovalRtModule : IRtModule
    {
        private readonly float[]? _wavelengths;
        [ThreadStatic] private static int[]? _hull;

        public ContinuumRemovalRtModule(RtModelParameters.RtModuleSetup setup)
        {
            _wavelengths = setup.HasVector("wavelengths") ? setup.GetVectorFloat("wavelengths") : null;
        }

        private float X(int band) => _wavelengths?[band] ?? band;

        public void Apply(FloatMatrix xMatrix, int block)
        {
            var data = xMatrix.Data;
            int rows = xMatrix.Rows;
            var hull = _hull is { } h && h.Length >= rows ? h : _hull = new int[rows];
            for (int start = 0; start < data.Length; start += rows)
            {
                // Upper hull by the monotone chain: a point is dropped while it lies on or below
                // the line from the point before it to the new one.
                int n = 0;
                for (int i = 0; i < rows; i++)
                {
                    while (n >= 2 && Cross(hull[n - 2], hull[n - 1], i, data, start) >= 0)
                    {
                        n--;
                    }
                    hull[n++] = i;
                }

                for (int k = 0; k + 1 < n; k++)
                {
                    int a = hull[k], b = hull[k + 1];
                    float ya = data[start + a], yb = data[start + b];
                    for (int i = a; i < b || (k + 2 == n && i == b); i++)
                    {
                        float continuum = ya + (yb - ya) * (X(i) - X(a)) / (X(b) - X(a));
                        data[start + i] = continuum != 0 ? data[start + i] / continuum : 0;
                    }
                }
                if (n == 1)
                {
                    data[start] = data[start] != 0 ? 1 : 0;
                }
            }
        }

        private float Cross(int o, int a, int b, float[] data, int start) =>
            (X(a) - X(o)) * (data[start + b] - data[start + o]) - (data[start + a] - data[start + o]) * (X(b) - X(o));

        public override string ToString()
        {
            return "ContinuumRemoval";
        }

        public void CleanUp()
        {
        }
    }
}
