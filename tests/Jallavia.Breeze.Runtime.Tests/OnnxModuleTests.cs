/*
 * Builds a one-node ONNX model in memory whose Score is the Features matrix times a constant
 * weight matrix, loads it into an InferenceSession and runs it through OnnxRtModule.Apply, so the
 * module's handling of model output can be checked against values worked out by hand.
 */
using Google.Protobuf;
using Microsoft.ML.OnnxRuntime;
using Onnx;
using Jallavia.Breeze.Api.ML;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.Util.Matrix;

namespace Jallavia.Breeze.Runtime.Tests;

public class OnnxModuleTests
{
    /// <summary>
    /// Score = Features x W: a model of any number of pixels (rows) with 3 features.
    /// </summary>
    private static byte[] MatMulModel(float[] weights, int outputs)
    {
        // Describes a float tensor of N x columns; the symbolic first dimension N lets one session
        // score any number of pixel rows.
        static ValueInfoProto Value(string name, int columns) => new()
        {
            Name = name,
            Type = new TypeProto
            {
                TensorType = new TypeProto.Types.Tensor
                {
                    ElemType = (int)TensorProto.Types.DataType.Float,
                    Shape = new TensorShapeProto
                    {
                        Dim = { new TensorShapeProto.Types.Dimension { DimParam = "N" }, new TensorShapeProto.Types.Dimension { DimValue = columns } }
                    }
                }
            }
        };
        // W is filled row-major as 3 x outputs, so the weights [1, 0, 0, 2, 1, 0] with 2 outputs
        // give rows (1, 0), (0, 2), (1, 0): output 0 is x0 + x2 and output 1 is 2 x1.
        var graph = new GraphProto
        {
            Name = "g",
            Input = { Value("Features", 3) },
            Output = { Value("Score", outputs) },
            Initializer = { new TensorProto { Name = "W", DataType = (int)TensorProto.Types.DataType.Float, Dims = { 3, outputs }, FloatData = { weights } } },
            Node = { new NodeProto { OpType = "MatMul", Input = { "Features", "W" }, Output = { "Score" } } }
        };
        var model = new ModelProto { IrVersion = 7, Graph = graph, OpsetImport = { new OperatorSetIdProto { Version = 13 } } };
        return model.ToByteArray();
    }

    private static FloatMatrix Run(OnnxRtModule.ModelType type, float[] weights, int outputs, int resultRows,
        float confidence, float[] pixels)
    {
        using var options = OnnxUtils.GetPreFilledSessionOptions(false, null, null);
        using var session = new InferenceSession(MatMulModel(weights, outputs), options);
        using var runOptions = new RunOptions();
        var module = new OnnxRtModule(type, 4, 3, session, runOptions, resultRows > 1) { ConfidenceLevel = confidence };
        // One result column per pixel, since pixels holds three features per pixel back to back.
        var result = new FloatMatrix(resultRows, pixels.Length / 3);
        module.Apply(in pixels, in result);
        return result;
    }

    [Fact]
    public void QuantificationWritesOneRowPerModelOutput()
    {
        // Outputs x0 + x2 and 2 x1 for the pixels (column-major) [1 2 3] and [4 5 6].
        var result = Run(OnnxRtModule.ModelType.Quantification, [1, 0, 0, 2, 1, 0], 2, 2, 0, [1, 2, 3, 4, 5, 6]);
        // Pixel [1 2 3] gives (1 + 3, 2 x 2) = (4, 4) and [4 5 6] gives (10, 10); each pixel's two
        // rows sit together in Data.
        Assert.Equal([4f, 4, 10, 10], result.Data);
    }

    [Fact]
    public void ClassificationTakesTheBestScoreAboveTheConfidenceLevel()
    {
        // Scores are (x0, x1): class 1 at 0.9; class 1 at 0.3 is below the level and gives 0.
        var result = Run(OnnxRtModule.ModelType.Classification, [1, 0, 0, 1, 0, 0], 2, 2, 0.5f,
            [0.2f, 0.9f, 5, 0.1f, 0.3f, 0]);
        // Pixel 1's best score 0.3 is below 0.5, so its class row is 0 while its score row still
        // holds 0.3.
        Assert.Equal([1f, 0.9f, 0, 0.3f], result.Data);
    }
}
