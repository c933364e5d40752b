using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime.Module
{
    /// <summary>
    /// PLS Real-Time Circuit Module.
    /// Applies a trained PLS model making a prediction of values. 
    /// </summary>
    public class PlsRtModule : IRtModuleWithResult
    {
        /// <summary>
        /// Holds the transposed regression coefficients; Apply needs it set by the setup
        /// constructor or InitModel first.
        /// </summary>
        private FloatMatrix _bPrim;  // Regression vector B'.

        public PlsRtModule()
        {

        }

        public PlsRtModule(RtModelParameters.RtModuleSetup moduleSetup)
        {
            _bPrim = moduleSetup.GetMatrix("Bprim");
        }

        public void Apply(FloatMatrix xMatrix, FloatMatrix yMatrix, int thread, int block)
        {
            // Y = B' * X, one column of predictions per pixel column of X.
            _bPrim.Mmuli(xMatrix, yMatrix);
        }

        /// <summary>
        /// Calculates the model coefficient matrix
        /// </summary>
        /// <param name="p">Matrix P</param>
        /// <param name="w">Matrix W</param>
        /// <param name="c">Matrix C</param>
        public void InitModel(FloatMatrix p, FloatMatrix w, FloatMatrix c)
        {
            // The pseudo-inverse stands in for (P'*W)^-1, so a singular P'*W still gives a result.
            _bPrim = w.Mmul(p.Transpose().Mmul(w).Pinv().Mmul(c.Transpose())).Transpose(); // B' = (W*(P'*W)^-1*C')'
        }

        public override string ToString()
        {
            return "Pls";
        }

        public void CleanUp()
        {
            _bPrim?.CleanUp();
            _bPrim = null;
        }
    }
}
