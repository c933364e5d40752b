/*
 * Builds an ONNX inference session from the base-64 "Model" text of a setup and passes each Apply
 * call to an OnnxRtModule bound to that session and to one run-options object. CleanUp sets
 * Terminate on those run options; Dispose does the same, then disposes the session and the
 * options.
 */
using Microsoft.ML.OnnxRuntime;
using Jallavia.Breeze.Api.ML;
using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime.Module
{
    /// <summary>
    /// A trained machine-learning model ("Model", the ONNX model in base 64) with a session of its
    /// own, so that each worker thread can run one; see OnnxRtModule for what it writes.
    /// </summary>
    public class MlRtModule : IDisposable
    {
        public enum ModelType
        {
            Classification,
            Quantification
        }

        private readonly InferenceSession _session;
        private readonly RunOptions _runOptions = new();
        private readonly OnnxRtModule _module;

        public MlRtModule(ModelType modelType, RtModelParameters.RtModuleSetup setup, int maxBlockColumns, int rows,
            bool useHardwareAcceleration)
        {
            // The session options are disposed when the constructor returns; the session is
            // created from them before that.
            using var options = OnnxUtils.GetPreFilledSessionOptions(useHardwareAcceleration, null, null);
            _session = new InferenceSession(Convert.FromBase64String(setup.GetString("Model")), options);
            // Each outer model type maps to the OnnxRtModule type of the same name. The confidence
            // level is 0 when the setup has no "ConfidenceLevel" scalar.
            _module = new OnnxRtModule(
                modelType == ModelType.Classification ? OnnxRtModule.ModelType.Classification : OnnxRtModule.ModelType.Quantification,
                maxBlockColumns, rows, _session, _runOptions, false)
            {
                ConfidenceLevel = setup.GetScalarFloat("ConfidenceLevel", 0f)
            };
        }

        public float ConfidenceLevel
        {
            get => _module.ConfidenceLevel;
            set => _module.ConfidenceLevel = value;
        }

        /// <summary>
        /// The data and result are handed through unchanged, so the result's layout is whatever
        /// OnnxRtModule writes.
        /// </summary>
        public void Apply(float[] data, FloatMatrix result) => _module.Apply(in data, in result);

        public void CleanUp()
        {
            // Terminate is set on the run options shared with the OnnxRtModule, so the runs made
            // with them are flagged to stop.
            _runOptions.Terminate = true;
        }

        public void Dispose()
        {
            CleanUp();
            _session.Dispose();
            _runOptions.Dispose();
        }
    }
}
