/*
 * Scales each row of a matrix in place by a per-row factor and can undo it with precomputed
 * reciprocals. The reciprocal vector is rebuilt whenever the factors are set, so Apply followed by
 * ApplyReverse returns the original values up to float rounding.
 */
using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime.Module
{
    public class UvScaleRtModule : IRtModule, IRtModuleWithReverse
    {
        private FloatMatrix _columnVector;
        private FloatMatrix _oneDivColumnVector;

        public UvScaleRtModule()
        {
        }

        public UvScaleRtModule(RtModelParameters.RtModuleSetup setup) : this(setup.GetVector("vector"))
        {
        }

        public UvScaleRtModule(double[] uvScaleData)
        {
            _columnVector = new FloatMatrix(uvScaleData.Length);
            for (var i = 0; i < uvScaleData.Length; i++)
            {
                _columnVector.Put(i, (float) uvScaleData[i]);
            }

            CreateReverseColumnVector(_columnVector);
        }

        public void Apply(FloatMatrix xMatrix, int block)
        {
            xMatrix.MuliColumnVector(_columnVector);
        }

        public void ApplyReverse(FloatMatrix floatMatrix)
        {
            floatMatrix.MuliColumnVector(_oneDivColumnVector);
        }

        /// <summary>
        /// Replaces the factors and rebuilds the reciprocals together, so the two vectors always
        /// match.
        /// </summary>
        public void Init(FloatMatrix columnVector)
        {
            _columnVector = columnVector;
            CreateReverseColumnVector(columnVector);
        }

        /// <summary>
        /// Each reciprocal is 1 divided by the matching factor, e.g. a factor of 4 gives 0.25.
        /// </summary>
        private void CreateReverseColumnVector(FloatMatrix columnVector)
        {
            _oneDivColumnVector = new FloatMatrix(columnVector.Rows, columnVector.Columns);
            _oneDivColumnVector.Fill(1F);
            _oneDivColumnVector.Divi(columnVector);
        }

        public override string ToString()
        {
            return "UVscale";
        }

        public void CleanUp()
        {
            _columnVector.CleanUp();
            _oneDivColumnVector.CleanUp();
        }
    }
}
