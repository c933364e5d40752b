using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime.Module
{
    /// <summary>
    /// Represents a module for the TPred real-time calculations.
    /// </summary>
    public class TPredRtModule : IRtModuleWithResult
    {
        /// <summary>
        /// Stores P already transposed so each Apply is a single multiplication.
        /// </summary>
        private FloatMatrix _pprim;

        /// <summary>
        /// Initializes a new instance of the <see cref="TPredRtModule"/> class.
        /// </summary>
        public TPredRtModule()
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="TPredRtModule"/> class.
        /// </summary>
        /// <param name="setup">The setup parameters for the TPred rt module.</param>
        public TPredRtModule(RtModelParameters.RtModuleSetup setup)
        {
            InitModel(setup.GetMatrix("P"));
        }

        /// <summary> 
        /// Multiplies the transposed P matrix with the spectra into the result matrix.
        /// </summary>
        /// <param name="xMatrix">The spectra.</param>
        /// <param name="yMatrix">The result matrix to be calculated.</param> 
        /// <param name="thread">Thread index (0-based)</param>
        /// <param name="block">Block index (0-based)</param>
        public void Apply(FloatMatrix xMatrix, FloatMatrix yMatrix, int thread, int block)
        {
            // yMatrix receives P transposed times the spectra, so it must be sized as P's columns
            // by the spectra's columns; thread and block are not used.
            _pprim.Mmuli(xMatrix, yMatrix);
        }

        /// <summary>
        /// Returns a string representation of the <see cref="TPredRtModule"/> class.
        /// </summary>
        /// <returns>A string representation of the <see cref="TPredRtModule"/> class.</returns>
        public override string ToString()
        {
            return "Tpred";
        }

        /// <summary>
        /// Initializes the TPred module with the specified P matrix.
        /// </summary>
        /// <param name="pMatrix">The P matrix.</param>
        public void InitModel(FloatMatrix pMatrix)
        {
            // Transpose the matrix here, so it does not need to be transposed for every multiplication.
            _pprim = pMatrix.Transpose();
        }

        /// <summary>
        /// Cleans up resources used by the TPred module.
        /// </summary>
        public void CleanUp()
        {
            // Throws if InitModel was never called, since the parameterless constructor leaves the
            // matrix null.
            _pprim.CleanUp();
        }
    }
}
