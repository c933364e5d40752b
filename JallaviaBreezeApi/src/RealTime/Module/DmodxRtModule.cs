using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime.Module
{
    /// <summary>
    /// Distance to a PCA model (DModX): each pretreated spectrum x is projected on the loadings P
    /// ("P", bands x components), and the residual e = x - P P'x gives
    /// sqrt(sum(e^2) / (bands - components)) / s0, s0 being the model's residual standard
    /// deviation ("s0", default 1).
    /// </summary>
    public class DmodxRtModule
    {
        private FloatMatrix _p;
        private FloatMatrix _pPrim;
        private readonly float _s0;
        private readonly FloatMatrix?[] _scores;
        private readonly FloatMatrix?[] _fitted;

        public DmodxRtModule(RtModelParameters.RtModuleSetup setup, int blocks)
        {
            _p = setup.GetMatrix("P");
            _pPrim = _p.Transpose();
            _s0 = setup.GetScalarFloat("s0", 1f);
            _scores = new FloatMatrix[blocks];
            _fitted = new FloatMatrix[blocks];
        }

        /// <summary>
        /// Writes the DModX of every column of xMatrix into row index of yMatrix.
        /// </summary>
        public void ApplyIndex(FloatMatrix xMatrix, FloatMatrix yMatrix, int block, int index)
        {
            int columns = xMatrix.Columns;
            var scores = _scores[block] is { } s && s.Columns == columns
                ? s : _scores[block] = new FloatMatrix(_pPrim.Rows, columns);
            var fitted = _fitted[block] is { } f && f.Columns == columns
                ? f : _fitted[block] = new FloatMatrix(_p.Rows, columns);
            _pPrim.Mmuli(xMatrix, scores);
            _p.Mmuli(scores, fitted);

            int rows = xMatrix.Rows;
            int freedom = Math.Max(1, rows - _p.Columns);
            var x = xMatrix.Data;
            var xHat = fitted.Data;
            for (int c = 0; c < columns; c++)
            {
                double sum = 0;
                for (int r = c * rows; r < (c + 1) * rows; r++)
                {
                    double e = x[r] - xHat[r];
                    sum += e * e;
                }
                yMatrix.Put(index, c, (float)(Math.Sqrt(sum / freedom) / _s0));
            }
        }

        public void CleanUp()
        {
            _p.CleanUp();
            _pPrim.CleanUp();
            Array.Clear(_scores);
            Array.Clear(_fitted);
        }
    }
}
