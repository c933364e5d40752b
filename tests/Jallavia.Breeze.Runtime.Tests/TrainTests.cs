/*
 * Exercises TrainHandler, from the list of algorithms per model type to training on
 * semicolon-separated files and writing ONNX models. The written models are opened with ONNX
 * Runtime to check their input and output names. The classification model also scores the test
 * file. Each test instance writes its data and models to its own temporary folder.
 */
using System.Globalization;
using Jallavia.Breeze.Api.ML.Train;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Client.Core.Commands;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace Jallavia.Breeze.Runtime.Tests;

public class TrainTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("breeze-train").FullName;

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void TrainMethodsPerTypeWithDisplayNames()
    {
        // Each entry pairs a display name with the method name.
        var classification = TrainHandler.GetAvailableAlgorithms("Classification");
        Assert.Contains(("Decision Tree (LGBM)", "LightGbm"), classification);
        Assert.Contains(("Maximum Entropy (SDCA)", "SdcaMaximumEntropy"), classification);

        var quantification = TrainHandler.GetAvailableAlgorithms("Quantification");
        Assert.Contains(("Poisson Regression (L-BFGS)", "LbfgsPoissonRegression"), quantification);
        Assert.Contains(("Decision Tree (Fast Tree)", "FastTree"), quantification);
        Assert.DoesNotContain(quantification, a => a.Name == "Ols");

        Assert.Equal([("K-means", "K-means")], TrainHandler.GetAvailableAlgorithms("Clustering"));
        // An unknown model type is refused with ArgumentException.
        Assert.Throws<ArgumentException>(() => TrainHandler.GetAvailableAlgorithms("null"));
    }

    // Labels 1..3 from three well-separated groups of four features: "label;f1;f2;f3;f4".
    private string WriteData(string name, int rows, int seed)
    {
        // A fixed seed makes the generated data, and so the accuracy thresholds, repeatable.
        var random = new Random(seed);
        var lines = Enumerable.Range(0, rows).Select(i =>
        {
            // The label cycles 1, 2, 3. Feature f is label * (f + 1) plus noise in [0, 0.5), so
            // with label 2 the fourth feature lies in [8, 8.5) and the groups never overlap.
            var label = i % 3 + 1;
            return label + ";" + string.Join(";", Enumerable.Range(0, 4).Select(f =>
                (label * (f + 1) + random.NextDouble() * 0.5).ToString(CultureInfo.InvariantCulture)));
        });
        var path = Path.Combine(_dir, name);
        File.WriteAllLines(path, lines);
        return path;
    }

    [Fact]
    public void TrainsBestClassifierAndWritesOnnxModelThatScoresTheData()
    {
        var model = Path.Combine(_dir, "model.onnx");
        var test = WriteData("test.csv", 60, 2);
        var command = new TrainCommand
        {
            Type = "Classification", Method = "Auto", Metric = "MicroAccuracy", Time = 1, NumberOfFolds = 3,
            DataFile = WriteData("train.csv", 150, 1), TestDataFile = test, ModelFilePath = model
        };

        var results = new TrainHandler(command).Perform(BreezeProgressImpl.CreateEmpty());

        // The first result's algorithm name is in the failure message, so a failed run shows which
        // trainer was picked.
        Assert.True(results[0].AccuracyTest > 0.95, $"{results[0].AlgorithmName}: {results[0].AccuracyTest}");
        // No algorithm appears twice in the results.
        Assert.Equal(results.Count, results.Select(r => r.AlgorithmName).Distinct().Count());

        using var session = new InferenceSession(model);
        Assert.Equal(["Features"], session.InputMetadata.Keys);
        // Each row's first value is the label and the remaining four are features, which fill a
        // rows × 4 tensor.
        var rows = File.ReadLines(test).Select(l => l.Split(';').Select(v => float.Parse(v, CultureInfo.InvariantCulture)).ToArray()).ToList();
        var features = new DenseTensor<float>(rows.SelectMany(r => r.Skip(1)).ToArray(), [rows.Count, 4]);
        using var output = session.Run([NamedOnnxValue.CreateFromTensor("Features", features)]);
        var predicted = output.First(o => o.Name == "PredictedLabel.output").AsTensor<uint>();
        // The uint predictions are compared with the float labels cast to uint, and more than 95%
        // must match.
        Assert.True(rows.Where((r, i) => predicted[0, i] == (uint)r[0]).Count() > 0.95 * rows.Count);
    }

    // Retraining to the path of an earlier, larger model file replaces that file whole.
    [Fact]
    public void RetrainingOverALargerModelFileWritesALoadableModel()
    {
        var model = Path.Combine(_dir, "old.onnx");
        // 1 << 22 bytes of 0xFF is far larger than the trained model, so any leftover tail of the
        // old file would keep the new model from loading.
        File.WriteAllBytes(model, Enumerable.Repeat((byte)0xFF, 1 << 22).ToArray());
        var command = new TrainCommand
        {
            Type = "Quantification", Method = "StochasticDualCoordinateAscent", Metric = "RSquared", Time = 1,
            NumberOfFolds = 3, DataFile = WriteData("quant.csv", 120, 3), ModelFilePath = model
        };

        new TrainHandler(command).Perform(BreezeProgressImpl.CreateEmpty());

        using var session = new InferenceSession(model);
        Assert.Equal(["Features"], session.InputMetadata.Keys);
    }

    // A named method trains that trainer alone; SDCA comes back under its method name so it can be asked for again.
    [Fact]
    public void TrainsNamedRegressionWithOnnxScoreOutput()
    {
        var random = new Random(3);
        var lines = Enumerable.Range(0, 120).Select(_ =>
        {
            var f = Enumerable.Range(0, 3).Select(_ => random.NextDouble()).ToArray();
            // The target 2·f0 + f1 − f2 is exactly linear in the three features and is written
            // first, where the label column goes.
            return string.Join(";", new[] { 2 * f[0] + f[1] - f[2] }.Concat(f).Select(v => v.ToString(CultureInfo.InvariantCulture)));
        });
        var data = Path.Combine(_dir, "quant.csv");
        File.WriteAllLines(data, lines);
        var model = Path.Combine(_dir, "quant.onnx");
        var command = new TrainCommand
        {
            Type = "Quantification", Method = "StochasticDualCoordinateAscent", Metric = "RSquared", Time = 1,
            NumberOfFolds = 3, DataFile = data, ModelFilePath = model
        };

        var result = Assert.Single(new TrainHandler(command).Perform(BreezeProgressImpl.CreateEmpty()));

        Assert.Equal("StochasticDualCoordinateAscent", result.AlgorithmName);
        // RSquared is the chosen metric, so AccuracyTest is expected above 0.9 for this exactly
        // linear target.
        Assert.True(result.AccuracyTest > 0.9, $"{result.AccuracyTest}");
        using var session = new InferenceSession(model);
        Assert.Equal(["Features"], session.InputMetadata.Keys);
        // A regression model exposes Score.output, unlike the classifier's PredictedLabel.output.
        Assert.Contains("Score.output", session.OutputMetadata.Keys);
    }
}
