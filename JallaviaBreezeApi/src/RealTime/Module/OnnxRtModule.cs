/*
 * Each call of Apply pairs a flat buffer of pixel spectra with a result matrix whose column count
 * sets how many pixels are read. The constructor resolves the session's input and output names
 * from its metadata once. Apply then feeds every declared input, runs the session for just the
 * label and score outputs, and turns them into result rows according to the model type.
 */
using Microsoft.ML.Data;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Api.RealTime.Module
{
    /// <summary>
    /// Runs an ONNX model on the pixels of one block: each pixel spectrum (a column of the block,
    /// rows values) is one row of the "Features" input. Classification and sample models write
    /// the class of each pixel into row 0 of the result (the "PredictedLabel" output, else the
    /// index of the highest "Score"); a pixel whose highest score is below ConfidenceLevel gets
    /// class 0, and with storeConfidence row 1 receives the highest score. Quantification models
    /// write the values of their "Score" output, one row each.
    /// </summary>
    public class OnnxRtModule
    {
        public enum ModelType
        {
            Classification,
            Quantification,
            Sample
        }

        private readonly ModelType _modelType;
        private readonly int _rows;
        private readonly InferenceSession _session;
        private readonly RunOptions _runOptions;
        private readonly bool _storeConfidence;
        private readonly string _featuresInput;
        private readonly string? _labelOutput;
        private readonly string? _scoreOutput;

        public OnnxRtModule(ModelType modelType, int maxBlockColumns, int rows, InferenceSession session,
            RunOptions runOptions, bool storeConfidence)
        {
            _modelType = modelType;
            _rows = rows;
            _session = session;
            _runOptions = runOptions;
            _storeConfidence = storeConfidence;
            var inputs = session.InputMetadata.Keys.ToList();
            // If no input name starts with "Features", the first declared input is used; a session
            // without inputs throws here.
            _featuresInput = inputs.FirstOrDefault(n => n.StartsWith("Features")) ?? inputs[0];
            var outputs = session.OutputMetadata;
            // If no output is named "PredictedLabel", the first non-float output is used; with
            // neither, the default pair's null key leaves the label output null.
            _labelOutput = outputs.Keys.FirstOrDefault(n => n.StartsWith("PredictedLabel"))
                           ?? outputs.FirstOrDefault(o => o.Value.ElementDataType != TensorElementType.Float).Key;
            // A float output named like the features is never taken as the score.
            _scoreOutput = outputs.Keys.FirstOrDefault(n => n.StartsWith("Score"))
                           ?? outputs.FirstOrDefault(o => o.Value.ElementDataType == TensorElementType.Float &&
                                                          !o.Key.StartsWith("Features")).Key;
        }

        public float ConfidenceLevel { get; set; }

        public void Apply(in float[] data, in FloatMatrix result)
        {
            int pixels = result.Columns;
            var inputs = new List<NamedOnnxValue>();
            foreach (var (name, meta) in _session.InputMetadata)
            {
                // data holds consecutive spectra of _rows values each; only the first pixels *
                // _rows values are read, so the buffer may be longer than the block.
                inputs.Add(name == _featuresInput
                    ? NamedOnnxValue.CreateFromTensor(name, new DenseTensor<float>(data.AsMemory(0, pixels * _rows), [pixels, _rows]))
                    : ZeroInput(name, meta, pixels));
            }

            // When the label and score names coincide, Distinct requests that output only once.
            var outputNames = new[] { _labelOutput, _scoreOutput }.Where(n => n != null).Distinct().ToList();
            using var outputs = _session.Run(inputs, outputNames!, _runOptions);
            var scores = outputs.FirstOrDefault(o => o.Name == _scoreOutput)?.AsTensor<float>();
            if (_modelType == ModelType.Quantification)
            {
                // Scores are laid out pixel by pixel, e.g. 12 scores for 4 pixels give 3 values
                // each; values beyond the result's row count are dropped.
                int values = scores!.Length > 0 ? (int)(scores.Length / pixels) : 0;
                for (int p = 0; p < pixels; p++)
                {
                    for (int v = 0; v < values && v < result.Rows; v++)
                    {
                        result[v, p] = scores.GetValue(p * values + v);
                    }
                }
                return;
            }

            // An output serving as both label and score is read as scores only, so the class then
            // comes from the highest score.
            var labels = outputs.FirstOrDefault(o => o.Name == _labelOutput && o.Name != _scoreOutput);
            int classes = scores != null ? (int)(scores.Length / pixels) : 0;
            for (int p = 0; p < pixels; p++)
            {
                float confidence = float.MaxValue;
                int best = 0;
                for (int c = 0; c < classes; c++)
                {
                    float score = scores!.GetValue(p * classes + c);
                    // Class 0 always seeds the maximum, and equal scores keep the earlier class:
                    // scores 0.2, 0.7, 0.7 give class 1 with confidence 0.7.
                    if (c == 0 || score > confidence)
                    {
                        confidence = score;
                        best = c;
                    }
                }
                // A label output decides the class, but the threshold still uses the highest
                // score.
                float cls = labels != null ? Label(labels, p) : best;
                // Without scores, confidence stays float.MaxValue, so the label is never reset to
                // 0.
                result[0, p] = confidence < ConfidenceLevel ? 0 : cls;
                if (_storeConfidence && result.Rows > 1)
                {
                    // Without scores the stored confidence is 1.
                    result[1, p] = classes > 0 ? confidence : 1;
                }
            }
        }

        /// <summary>
        /// Integer and float label tensors are read at the pixel index and widened to float; any
        /// other element type throws.
        /// </summary>
        private static float Label(DisposableNamedOnnxValue labels, int pixel) => labels.Value switch
        {
            Tensor<long> t => t.GetValue(pixel),
            Tensor<uint> t => t.GetValue(pixel),
            Tensor<int> t => t.GetValue(pixel),
            Tensor<ulong> t => t.GetValue(pixel),
            Tensor<float> t => t.GetValue(pixel),
            _ => throw new NotSupportedException("Label output of type " + labels.Value.GetType().Name)
        };

        /// <summary>
        /// Inputs besides the features (e.g. the label columns a trained pipeline still declares)
        /// get zeros.
        /// </summary>
        private static NamedOnnxValue ZeroInput(string name, NodeMetadata meta, int pixels)
        {
            // A second dimension that is zero or negative, as for a dynamic size, gives a width of
            // 1.
            int width = meta.Dimensions.Length > 1 && meta.Dimensions[1] > 0 ? meta.Dimensions[1] : 1;
            int[] shape = [pixels, width];
            // Element types other than uint, long and int get float zeros.
            return meta.ElementDataType switch
            {
                TensorElementType.UInt32 => NamedOnnxValue.CreateFromTensor(name, new DenseTensor<uint>(shape)),
                TensorElementType.Int64 => NamedOnnxValue.CreateFromTensor(name, new DenseTensor<long>(shape)),
                TensorElementType.Int32 => NamedOnnxValue.CreateFromTensor(name, new DenseTensor<int>(shape)),
                _ => NamedOnnxValue.CreateFromTensor(name, new DenseTensor<float>(shape)),
            };
        }

        public void CleanUp()
        {
        }

        /// <summary>
        /// One training row for ML.NET: the class (Label) or value (LabelFeaturized) and the
        /// spectrum.
        /// </summary>
        public class ModelInput
        {
            public uint Label { get; init; }

            public float LabelFeaturized { get; init; }

            [VectorType]
            public float[] Features { get; init; } = [];
        }
    }
}
