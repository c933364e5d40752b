/*
 * Trains and exports machine-learning models from semicolon-separated files, where the first
 * column is the label and the rest are numeric features. The constructor loads the training data
 * and either loads a separate test file or splits off part of the training data for testing.
 * Perform then runs an AutoML classification or regression experiment, writes the best model as
 * ONNX to the configured path, strips label columns from the exported graph and stamps a version
 * entry. It then checks that ONNX Runtime can open the file, and returns per-algorithm evaluation
 * rows. Clustering runs separately through the static ClusteringExperiment, which labels an
 * in-memory matrix with K-means cluster indices.
 */
using System.Globalization;
using Google.Protobuf.Collections;
using Microsoft.ML;
using Microsoft.ML.AutoML;
using Microsoft.ML.Data;
using Microsoft.ML.Trainers;
using Onnx;
using NLog;
using Jallavia.Breeze.Api.Entry.Analyses;
using Jallavia.Breeze.Api.RealTime.Module;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Client.Core.Commands;
using Jallavia.Hardware.Device.Util;
using static Microsoft.ML.DataOperationsCatalog;

namespace Jallavia.Breeze.Api.ML.Train;

public partial class TrainHandler
{
	private readonly IDataView _trainDataView;
	private readonly IDataView _testDataView;
	private readonly uint _maxExperimentTimeInSeconds;
	private readonly MLContext _mlContext;
	private readonly int _numberOfFeatures;
	private readonly string _method;
	private readonly string _metric;
	/// <summary>
	/// Selects the schema shape in GetModelInputs and the experiment kind in Perform.
	/// </summary>
	private readonly Analyse.ModelType.InnerEnum _type;
	private readonly string _modelFilePath;
	/// <summary>
	/// When true, experiments run with AutoML cross-validation over _numberOfFolds and only 5% of
	/// the data is held out; otherwise a single train/validation run is used and 20% is held out.
	/// </summary>
	private readonly bool _crossValidateAllExperiments;
	private readonly int _numberOfClusters;
	private readonly uint _numberOfFolds;

	private static readonly NLog.Logger Logger = LogManager.GetCurrentClassLogger();

	/// <summary>
	/// Order matters: _type and _numberOfFeatures must be set before GetModelInputs runs, because
	/// the schema it builds depends on both.
	/// </summary>
	public TrainHandler(TrainCommand command)
	{
		var inputFile = command.DataFile;
		var testDataFile = command.TestDataFile;
		_numberOfClusters = command.NumberOfClusters;
		_type = command.Type.ToEnum<Analyse.ModelType.InnerEnum>();
		// Seed 1 makes shuffles, splits and AutoML runs repeatable for the same input.
		_mlContext = new MLContext(1);
		_crossValidateAllExperiments = command.ValidateAllExperiments;

		if (!File.Exists(inputFile))
		{
			throw new MachineLearningException($"No training data found: {inputFile}");
		}

		// Feature count is the number of columns in the first line minus the label column. For
		// example, "2;0.5;1.3;7" gives 3 features. An empty file throws here because First finds
		// no line.
		_numberOfFeatures = File.ReadLines(inputFile).First().Split(";").Count() - 1;


		_trainDataView = GetModelInputs(inputFile);

		// A missing, empty or unnamed test file falls back to splitting the training view. With
		// 1000 rows, this holds out roughly 50 rows when cross-validating and roughly 200 rows
		// otherwise.
		if (string.IsNullOrEmpty(testDataFile) || !File.Exists(testDataFile) || new FileInfo(testDataFile).Length == 0)
		{
			var split = _mlContext.Data.TrainTestSplit(_trainDataView,
				_crossValidateAllExperiments ? 0.05 : 0.2,
				seed: 42);
			_trainDataView = split.TrainSet;
			_testDataView = split.TestSet;
		}
		else
		{
			_testDataView = GetModelInputs(testDataFile);
		}

		_method = command.Method;
		_metric = command.Metric;
		_numberOfFolds = command.NumberOfFolds;
		_maxExperimentTimeInSeconds = (uint)command.Time;
		_modelFilePath = command.ModelFilePath;
	}

	/// <summary>
	/// Returns display/value pairs for the UI. Regression lists every RegressionTrainer name except
	/// "Ols", and clustering offers only K-means. Any other type string throws.
	/// </summary>
	public static List<(string DisplayName, string Name)> GetAvailableAlgorithms(string type)
	{
		return type switch
		{
			"Classification" => Enum.GetNames(typeof(MulticlassClassificationTrainer))
				.Select(n =>
					(DisplayName: PrettyPrintTrainerName(n),
						Name: n)).ToList(),
			"Quantification" => Enum.GetNames(typeof(RegressionTrainer))
				.Where(x => x != "Ols")
				.Select(n =>
					(DisplayName: PrettyPrintTrainerName(n),
						Name: n)).ToList(),
			"Clustering" => new List<(string DisplayName, string Name)>
				{ ("K-means", "K-means") },
			_ => throw new ArgumentException($"Type not recognized: {type}")
		};
	}

	/// <summary>
	/// Every line is parsed as label;feature1;...;featureN. The Features vector has the fixed
	/// length _numberOfFeatures, so a row with a different column count will not fit that column
	/// type.
	/// </summary>
	private IDataView GetModelInputs(string inputFile)
	{
		var schema = SchemaDefinition.Create(typeof(OnnxRtModule.ModelInput),
			SchemaDefinition.Direction.Both);
		schema[nameof(OnnxRtModule.ModelInput.Features)].ColumnType =
			new VectorDataViewType(NumberDataViewType.Single, _numberOfFeatures);
		// Classification keeps the uint Label and drops the float copy. Quantification keeps the
		// float LabelFeaturized and drops Label. Clustering types Label as a key with
		// _numberOfClusters values, for example 4 clusters gives keys 1..4.
		switch (_type)
		{
			case Analyse.ModelType.InnerEnum.Classification:
				schema.Remove(schema[nameof(OnnxRtModule.ModelInput.LabelFeaturized)]);
				break;
			case Analyse.ModelType.InnerEnum.Quantification:
				schema.Remove(schema[nameof(OnnxRtModule.ModelInput.Label)]);
				break;
			case Analyse.ModelType.InnerEnum.Clustering:
				schema[nameof(OnnxRtModule.ModelInput.Label)].ColumnType =
					new KeyDataViewType(typeof(uint), _numberOfClusters);
				break;
		}

		// For quantification, Label is set to 0 instead of parsed, so non-integer targets such as
		// "3.7" do not fail uint.Parse. The float form of the same column goes into
		// LabelFeaturized.
		return _mlContext.Data.LoadFromEnumerable(File.ReadAllLines(inputFile)
				.Select(r => r.Split(';'))
				.Select(r => new OnnxRtModule.ModelInput
				{
					Label = _type == Analyse.ModelType.InnerEnum.Quantification ? 0 : uint.Parse(r[0]),
					LabelFeaturized = RtDataFormat.ToNumberFloat(r[0]),
					Features = r[1..].Select(RtDataFormat.ToNumberFloat).ToArray()
				}),
			schemaDefinition: schema);
	}

	/// <summary>
	/// The experiment writes the ONNX file before TrimModel reads it back, so the model path must
	/// be writable. Clustering is not handled here and throws NotImplementedException.
	/// </summary>
	public List<EvaluationResult> Perform(IBreezeProgress pManager, string versionString = "TEST")
	{
		var res = _type switch
		{
			Analyse.ModelType.InnerEnum.Classification => ClassificationExperiment(pManager.Token).ToList(),
			Analyse.ModelType.InnerEnum.Quantification => RegressionExperiment(pManager.Token)
				.Select(x =>
					x with
					{
						AlgorithmName = x.AlgorithmName == "Sdca" ? RegressionTrainer.StochasticDualCoordinateAscent.ToString() : x.AlgorithmName
					})
				.ToList(),
			_ => throw new NotImplementedException()
		};
		try
		{
			// Opening an InferenceSession on the trimmed file checks that ONNX Runtime can load
			// it. Any failure in trimming or loading is wrapped with a hint about sample count.
			TrimModel(versionString, _modelFilePath);
			using var _ = new Microsoft.ML.OnnxRuntime.InferenceSession(_modelFilePath);
		}
		catch (Exception e)
		{
			throw new MachineLearningException($"Failed to export to ONNX model, try increasing number of training samples", e);
		}

		return res;
	}

	/// <summary>
	/// Returns whether the graph changed. The version metadata entry is added in memory first, but
	/// the file is only rewritten when at least one input, output or orphan removal happened,
	/// because the early return skips the write.
	/// </summary>
	public static bool TrimModel(string versionString, string modelFilePath)
	{
		var originalModel = ModelProto.Parser.ParseFrom(File.ReadAllBytes(modelFilePath));

		originalModel.MetadataProps.Add(new Onnx.StringStringEntryProto
		{
			Key = "BreezeVersion",
			Value = versionString
		});

		var originalGraph = originalModel.Graph;
		// Label inputs are removed because the exported model is fed features only at inference
		// time. The label and raw feature passthrough outputs are removed with them.
		var inputNodesToRemove = new[] { "Label", "LabelFeaturized" };
		var outputNodesToRemove = new[] { "Label.output", "LabelFeaturized.output", "Features.output" };


		var changed = RemoveUnusedNodes(inputNodesToRemove, originalGraph.Input);
		changed |= RemoveUnusedNodes(outputNodesToRemove, originalGraph.Output);
		changed |= RemoveOrphanNodes(originalGraph,inputNodesToRemove,outputNodesToRemove);
		if (!changed) return changed;
		originalGraph.Clean();
		originalModel.WriteToFile(modelFilePath);

		return changed;

		bool RemoveUnusedNodes(string[] @select, in RepeatedField<ValueInfoProto> graphElements)
		{
			var nodeNamesToRemove = @select.ToArray();
			var nodeChanged = false;

			// Loops until no element matches, so repeated entries with the same name are all
			// removed, not just the first.
			while (graphElements.FirstOrDefault(el => nodeNamesToRemove.Contains(el.Name)) is { } found)
			{
				graphElements.Remove(found);
				nodeChanged = true;
			}

			return nodeChanged;
		}
	}

	/// <summary>
	/// _metric is parsed on every call, so a metric name outside the enum throws. A null metrics
	/// object yields null rather than throwing.
	/// </summary>
	private double? GetMetricFromResult(MulticlassClassificationMetrics metrics)
	{
		return Enum.Parse<MulticlassClassificationMetric>(_metric) switch
		{
			MulticlassClassificationMetric.MicroAccuracy => metrics?.MicroAccuracy,
			MulticlassClassificationMetric.MacroAccuracy => metrics?.MacroAccuracy,
			MulticlassClassificationMetric.LogLoss => metrics?.LogLoss,
			MulticlassClassificationMetric.LogLossReduction => metrics?.LogLossReduction,
			MulticlassClassificationMetric.TopKAccuracy => metrics?.TopKAccuracy,
			_ => throw new ArgumentOutOfRangeException()
		};
	}

	private static string? GetAccuracyString(MulticlassClassificationMetrics? metrics)
	{
		if (metrics == null)
			return null;

		// Fixed field order: MacroAccuracy;LogLoss;LogLossReduction;MicroAccuracy;TopKAccuracy.
		// Invariant culture keeps '.' as the decimal point, so the ';' separators stay unambiguous
		// in any locale.
		return
			$"{metrics.MacroAccuracy.ToString(CultureInfo.InvariantCulture)};{metrics.LogLoss.ToString(CultureInfo.InvariantCulture)};{metrics.LogLossReduction.ToString(CultureInfo.InvariantCulture)};{metrics.MicroAccuracy.ToString(CultureInfo.InvariantCulture)};{metrics.TopKAccuracy.ToString(CultureInfo.InvariantCulture)}";
	}

	private List<EvaluationResult> ClassificationExperiment(CancellationToken cancellationToken)
	{
		Logger.Info("Running classifications experiments");
		var experimentSettings = new MulticlassExperimentSettings
		{
			MaxExperimentTimeInSeconds = _maxExperimentTimeInSeconds,
			CancellationToken = cancellationToken,
			OptimizingMetric = Enum.Parse<MulticlassClassificationMetric>(_method == "Auto" ? _metric : _metric)
		};

		// Any method other than "Auto" restricts AutoML to that single trainer, and the result
		// list then holds only the best run.
		var chained = _method != "Auto";
		if (chained)
		{
			experimentSettings.Trainers.Clear();
			experimentSettings.Trainers.Add(_method.ToEnum<MulticlassClassificationTrainer>());
		}

		var experiment = _mlContext
			.Auto()
			.CreateMulticlassClassificationExperiment(experimentSettings);

		if (_crossValidateAllExperiments)
		{
			var crossVal = experiment.Execute(trainData: _trainDataView,
				numberOfCVFolds: _numberOfFolds,
				labelColumnName: "Label");
			// BestRun can be null when no trial succeeded, for example on cancellation or timeout,
			// so this surfaces it as a domain error.
			var best = crossVal.BestRun ?? throw new MachineLearningException("No model could be created");

			// Rejects the run when every fold's chosen metric is within 0.0001 of zero. A null
			// metric falls back to the negated first-fold value, then to 0.
			if (best.Results.All(r => Math.Abs(GetMetricFromResult(r.ValidationMetrics) ?? -GetMetricFromResult(best.Results.First().ValidationMetrics) ?? 0) < 0.0001f))
			{
				throw new MachineLearningException(
					$"Results does not match expectation, try other `Optimizing Metric` instead of `{_metric}`");
			}

			// The winning pipeline is refit on the whole training view before export, rather than
			// exporting one fold's model.
			var fit = best.Estimator.Fit(_trainDataView);
			using var fs = File.Create(_modelFilePath);
			_mlContext.Model.ConvertToOnnx(fit, _trainDataView, fs);

			var evaluationResult = new EvaluationResult(
				algorithmName: best.TrainerName.TrimEnd("Multi"),
				GetAccuracyString(best.Results.OrderByDescending(r => GetMetricFromResult(r.ValidationMetrics)).First().ValidationMetrics)!,
				runtimeInSeconds: best.RuntimeInSeconds,
				crossValidationResults: best.Results.Average(r => GetMetricFromResult(r.ValidationMetrics))
			);
			Logger.Debug(evaluationResult);

			if (chained)
			{
				return new List<EvaluationResult>
				{
					evaluationResult
				};
			}

			// All runs are sorted by average fold metric, and the best run is put first. GroupBy
			// keeps the first entry per algorithm, so each algorithm appears once, with the best
			// run winning for its own algorithm.
			return crossVal.RunDetails.Select(r =>
					new EvaluationResult(
						algorithmName: r.TrainerName.TrimEnd("Multi"),
						GetAccuracyString(r.Results.OrderByDescending(n => GetMetricFromResult(n.ValidationMetrics)).First().ValidationMetrics)!,
						runtimeInSeconds: r.RuntimeInSeconds,
						crossValidationResults: r.Results.Average(n => GetMetricFromResult(n.ValidationMetrics))))
				.OrderByDescending(e => e.CrossValidationResults)
				.Prepend(evaluationResult)
				.GroupBy(e => e.AlgorithmName)
				.Select(g => g.First())
				.ToList();
		}

		// Without cross-validation, AutoML picks the best model from its own validation. That
		// model is scored on the test view, and its pipeline is re-cross-validated with 5 folds
		// for the reported average.
		var overall = experiment.Execute(_trainDataView, "Label");
		var bestMl = overall.BestRun.Model;
		var result1 = bestMl.Transform(_testDataView);
		var metrics = _mlContext.MulticlassClassification.Evaluate(result1, "Label", "Score", "PredictedLabel");

		var cv = _mlContext
			.MulticlassClassification
			.CrossValidate(
				_trainDataView,
				overall.BestRun.Estimator,
				numberOfFolds: 5,
				labelColumnName: "Label"
			);

		using var fs1 = File.Create(_modelFilePath);
		_mlContext.Model.ConvertToOnnx(bestMl, _trainDataView, fs1);
		var eval = new EvaluationResult(
			algorithmName: overall.BestRun.TrainerName.TrimEnd("Multi"),
			GetAccuracyString(overall.BestRun.ValidationMetrics)!,
			runtimeInSeconds: overall.BestRun.RuntimeInSeconds,
			accuracyTest: GetMetricFromResult(metrics),
			crossValidationResults: cv.Average(r => GetMetricFromResult(r.Metrics)));
		Logger.Debug(eval);
		// Runs are ordered by the Accuracy string, which compares text led by the MacroAccuracy
		// field. The best entry is placed first and one entry is kept per algorithm name.
		return overall.RunDetails.Select(r =>
				new EvaluationResult(
					algorithmName: r.TrainerName.TrimEnd("Multi"),
					GetAccuracyString(r.ValidationMetrics)!,
					r.RuntimeInSeconds))
			.OrderByDescending(r => r.Accuracy)
			.Prepend(eval)
			.GroupBy(e => e.AlgorithmName)
			.Select(g => g.First())
			.ToList();
	}

	private double? GetMetricFromResult(RegressionMetrics metrics)
	{
		return Enum.Parse<RegressionMetric>(_metric) switch
		{
			RegressionMetric.RSquared => metrics?.RSquared,
			RegressionMetric.MeanAbsoluteError => metrics?.MeanAbsoluteError,
			RegressionMetric.MeanSquaredError => metrics?.MeanSquaredError,
			RegressionMetric.RootMeanSquaredError => metrics?.RootMeanSquaredError,
			_ => throw new ArgumentOutOfRangeException(nameof(RegressionMetric), "No such metric")
		};
	}

	private static string? GetAccuracyString(RegressionMetrics? metrics)
	{
		if (metrics == null)
			return null;

		return
			metrics.RSquared.ToString(CultureInfo.InvariantCulture) + ";"
		                                                             + metrics.MeanAbsoluteError.ToString(CultureInfo
			                                                             .InvariantCulture) + ";"
		                                                             + metrics.MeanSquaredError.ToString(CultureInfo
			                                                             .InvariantCulture) + ";"
		                                                             + metrics.RootMeanSquaredError.ToString(CultureInfo
			                                                             .InvariantCulture);
	}

	private List<EvaluationResult> RegressionExperiment(CancellationToken cancellationToken)
	{
		Logger.Info("Running quantification experiments");
		// Regression trains on LabelFeaturized, the float label, because Label is dropped from the
		// quantification schema.
		var experimentSettings = new RegressionExperimentSettings
		{
			MaxExperimentTimeInSeconds = _maxExperimentTimeInSeconds,
			CancellationToken = cancellationToken,
			OptimizingMetric = Enum.Parse<RegressionMetric>(_metric)
		};

		var chained = _method != "Auto";
		if (chained)
		{
			experimentSettings.Trainers.Clear();
			experimentSettings.Trainers.Add(_method.ToEnum<RegressionTrainer>());
		}

		var experiment = _mlContext
			.Auto()
			.CreateRegressionExperiment(experimentSettings);

		if (_crossValidateAllExperiments)
		{
			var crossVal = experiment.Execute(trainData: _trainDataView,
				numberOfCVFolds: _numberOfFolds,
				labelColumnName: "LabelFeaturized");
			var fit = crossVal.BestRun.Estimator.Fit(_trainDataView);
			using var fs = File.Create(_modelFilePath);
			_mlContext.Model.ConvertToOnnx(fit, _trainDataView, fs);
			// Test-set accuracy here is always R², whatever _metric is. The cross-validation
			// average uses _metric.
			var result = fit.Transform(_testDataView);
			var metrics = _mlContext.Regression.Evaluate(result, "LabelFeaturized");

			var evaluationResult = new EvaluationResult(
				algorithmName: crossVal.BestRun.TrainerName.TrimEnd("Regression"),
				GetAccuracyString(crossVal.BestRun.Results.OrderBy(r => r.ValidationMetrics.RSquared).First().ValidationMetrics)!,
				runtimeInSeconds: crossVal.BestRun.RuntimeInSeconds,
				accuracyTest: metrics?.RSquared,
				crossValidationResults: crossVal.BestRun.Results.Average(r => GetMetricFromResult(r.ValidationMetrics)));
			Logger.Debug(evaluationResult);

			if (chained)
			{
				return new List<EvaluationResult>
				{
					evaluationResult
				};
			}

			// Same de-duplication as classification, but runs keep AutoML's order instead of being
			// sorted before the best is prepended.
			return crossVal.RunDetails.Select(r =>
					new EvaluationResult(
						algorithmName: r.TrainerName.TrimEnd("Regression"),
						GetAccuracyString(r.Results.OrderByDescending(n => GetMetricFromResult(n.ValidationMetrics)).First().ValidationMetrics)!,
						runtimeInSeconds: r.RuntimeInSeconds,
						crossValidationResults: r.Results.Average(n => GetMetricFromResult(n.ValidationMetrics))))
				.Prepend(evaluationResult)
				.GroupBy(e => e.AlgorithmName)
				.Select(g => g.First())
				.ToList();
		}

		// The test view serves as AutoML's validation set, so the best run is chosen by its score
		// on that data.
		var chainedBestRun = experiment.Execute(_trainDataView, _testDataView,
			labelColumnName: "LabelFeaturized");

		if (chainedBestRun.BestRun?.Model == null)
		{
			// The first run's exception is attached as the likely cause when AutoML produced no
			// usable model.
			throw new MachineLearningException("Failed to produce any results", chainedBestRun.RunDetails.First().Exception);
		}
		
		var bestMl = chainedBestRun.BestRun.Model;
		var result1 = bestMl.Transform(_testDataView);
		var metrics1 = _mlContext.Regression.Evaluate(result1, "LabelFeaturized");

		// Rows are shuffled before cross-validation so that folds taken from file order do not
		// group similar rows.
		var shuffle = _mlContext.Data.ShuffleRows(_trainDataView);
		var cv = _mlContext.Regression
			.CrossValidate(
				shuffle,
				chainedBestRun.BestRun.Estimator,
				(int)_numberOfFolds,
				labelColumnName: "LabelFeaturized");
		using var fs1 = File.Create(_modelFilePath);
		_mlContext.Model.ConvertToOnnx(bestMl, _trainDataView, fs1);
		var eval = new EvaluationResult(
			algorithmName: chainedBestRun.BestRun.TrainerName.TrimEnd("Regression"),
			GetAccuracyString(chainedBestRun.BestRun.ValidationMetrics)!,
			runtimeInSeconds: chainedBestRun.BestRun.RuntimeInSeconds,
			accuracyTest: GetMetricFromResult(metrics1),
			crossValidationResults: cv.Average(r => GetMetricFromResult(r.Metrics)));
		Logger.Debug(eval);

		if (chained)
		{
			return new List<EvaluationResult>
			{
				eval
			};
		}

		// Runs are sorted by the chosen metric from highest to lowest, and the best entry is
		// prepended and wins its algorithm group.
		return chainedBestRun.RunDetails.OrderByDescending(r => GetMetricFromResult(r.ValidationMetrics))
			.Select(r => new EvaluationResult(
				algorithmName: r.TrainerName.TrimEnd("Regression"),
				GetAccuracyString(r.ValidationMetrics)!,
				r.RuntimeInSeconds))
			.Prepend(eval)
			.GroupBy(e => e.AlgorithmName)
			.Select(g => g.First())
			.ToList();
	}

	/// <summary>
	/// DisplayName and AlgorithmName have setters so `with` expressions can rename an entry. The
	/// other properties are fixed at construction.
	/// </summary>
	public record EvaluationResult
	{
		private string? _displayName;
		private string? _algorithmName;
		public string? DisplayName
		{
			get => _displayName;
			set => _displayName = value;
		}

		public string? AlgorithmName
		{
			get => _algorithmName;
			set => _algorithmName = value;
		}

		public string? Accuracy { get; }

		public double RuntimeInSeconds { get; }

		public double? AccuracyTest { get; }
		public double? CrossValidationResults { get; }

		public EvaluationResult()
		{
		}
		
		/// <summary>
		/// DisplayName is derived once from algorithmName here. Changing AlgorithmName later does
		/// not update it.
		/// </summary>
		public EvaluationResult(string algorithmName, string accuracy, double runtimeInSeconds,
			double? accuracyTest = null, double? crossValidationResults = null) : this()
		{
			DisplayName = PrettyPrintTrainerName(algorithmName);
			AlgorithmName = algorithmName;
			Accuracy = accuracy;
			RuntimeInSeconds = runtimeInSeconds;
			AccuracyTest = accuracyTest;
			CrossValidationResults = crossValidationResults;
		}
	}

	/// <summary>
	/// Input row for clustering, holding only a Features vector whose length is set through the
	/// schema in ClusteringExperiment.
	/// </summary>
	private class ClusteringModel
	{
		public float[] Features;
	}

	/// <summary>
	/// Output row. Column names bind to the K-means outputs: the chosen cluster id, and the
	/// distances to each centroid.
	/// </summary>
	private class ClusterPrediction
	{
		[ColumnName("PredictedLabel")] public uint PredictedClusterId;

		[ColumnName("Score")] public float[] Distances;
	}

	/// <summary>
	/// Strips trailing "Regression", "Multi" and "Ova" through TrimEnd in that order, then maps
	/// known trainer names to readable labels. Unknown names come back trimmed but otherwise
	/// unchanged.
	/// </summary>
	private static string PrettyPrintTrainerName(string trainerName)
	{
		var clean = trainerName.TrimEnd("Regression").TrimEnd("Multi").TrimEnd("Ova");
		return clean switch
		{
			"AveragedPerceptron" => "Neural Network (AP)",
			"FastForest" => "Random Forest (Fast Forest)",
			"FastTree" => "Decision Tree (Fast Tree)",
			"LightGbm" => "Decision Tree (LGBM)",
			"FastTreeTweedie" => "Decision Tree (Fast Tree Tweedie)",
			"LbfgsLogisticRegression" => "Logistic Regression (L-BFGS)",
			"SgdCalibrated" => "Logistic Regression (SGD)",
			"SymbolicSgdLogisticRegression" => "Logistic Regression (Symbolic SGD)",
			"LbfgsPoisson" => "Poisson Regression (L-BFGS)",
			"LinearSupportVectorMachines" or "LinearSvm" => "Support Vector Machine (Linear)",
			"LbfgsMaximumEntropy" => "Maximum Entropy (L-BFGS)",
			"SdcaMaximumEntropy" => "Maximum Entropy (SDCA)",
			"Ols" => "Linear Regression (OLS)",
			"OnlineGradientDescent" => "Linear Regression (SGD)",
			"StochasticDualCoordinateAscent" or "Sdca" => "Linear Regression (SDCA)",
			_ => clean
		};
	}

	/// <summary>
	/// Performs KMeans clustering on the given data and stores the computed cluster index in <paramref name="yMatrix"/>
	/// </summary>
	/// <param name="numberOfClusters">The number of clusters to compute</param>
	/// <param name="xMatrix">The data to cluster</param>
	/// <param name="yMatrix">The array in which the computed cluster index will be put</param>
	public static void ClusteringExperiment(int numberOfClusters, in float[][] xMatrix, in int[] yMatrix)
	{
		// Uses its own unseeded context, independent of any TrainHandler instance, so cluster
		// assignments can differ between calls on the same data.
		var mlContext = new MLContext();

		// Every row is assumed to have the first row's length. An empty xMatrix throws here.
		var numberOfFeatures = xMatrix[0].Length;
		// Buffer.BlockCopy counts bytes, and a float is 4 bytes. For example, 10 features copy 40
		// bytes per row.
		var numberOfElementsToCopy = numberOfFeatures * 4;
		var schema = SchemaDefinition.Create(typeof(ClusteringModel), SchemaDefinition.Direction.Both);
		schema[nameof(ClusteringModel.Features)].ColumnType =
			new VectorDataViewType(NumberDataViewType.Single, numberOfFeatures);

		var options = new KMeansTrainer.Options
		{
			NumberOfClusters = numberOfClusters,
			OptimizationTolerance = 1e-6f,
			InitializationAlgorithm = KMeansTrainer.InitializationAlgorithm.KMeansYinyang
		};

		// One shared row object is reused, and each step of the enumerator overwrites its Features
		// before yielding it. Rows are therefore only valid until the next one is produced.
		var predictOnObject = new ClusteringModel() { Features = new float[xMatrix[0].Length] };

		IEnumerable<ClusteringModel> EnumerateRows(float[][] xMatrix)
		{
			var i = 0;

			while (i < xMatrix.Length)
			{
				Buffer.BlockCopy(xMatrix[i], 0, predictOnObject.Features, 0, numberOfElementsToCopy);
				yield return predictOnObject;
				i++;
			}
		}

		/* Load Data */
		var data =
			mlContext.Data.LoadFromEnumerable(
				EnumerateRows(xMatrix),
				schema);

		// PCA keeps rank equal to the feature count, so after centering it rotates the data rather
		// than dropping dimensions. The cache checkpoint lets K-means' repeated passes read cached
		// rows instead of re-running the shared-buffer enumerator and PCA.
		var estimator = mlContext.Transforms.ProjectToPrincipalComponents("Features",
				rank: numberOfFeatures,
				overSampling: 20,
				ensureZeroMean: true)
			.AppendCacheCheckpoint(mlContext)
			.Append(mlContext.Clustering.Trainers.KMeans(options));

		var sw = System.Diagnostics.Stopwatch.StartNew();
		TransformerChain<ClusteringPredictionTransformer<KMeansModelParameters>> model;
		try
		{
			// Train
			model = estimator.Fit(data);
		}
		catch (InvalidOperationException e) when (e.Message.StartsWith("Not enough distinct instances to populate") ||
		                                          e.Message == "Failed to initialize clusters: too few examples")
		{
			throw new MachineLearningException(e);
		}

		sw.Stop();
		Logger.Debug($"Training clustering model and pca in {sw.Elapsed.TotalSeconds:n}s");
		sw.Restart();

		var engine = mlContext.Model.CreatePredictionEngine<ClusteringModel, ClusterPrediction>(model, data.Schema);
		var prediction = new ClusterPrediction();
		// Predicting into one reused output object avoids allocating per row. yMatrix must have at
		// least as many entries as xMatrix has rows.
		for (var i = 0; i < xMatrix.Length; i++)
		{
			Buffer.BlockCopy(xMatrix[i], 0, predictOnObject.Features, 0, numberOfElementsToCopy);
			engine.Predict(predictOnObject, ref prediction);
			yMatrix[i] = (int)prediction.PredictedClusterId;
		}

		sw.Stop();
		Logger.Debug($"Applying model done in: {sw.Elapsed.TotalSeconds:n}s");
	}


	public class MachineLearningException : Exception
	{
		/// <summary>
		/// Reuses the inner exception's message so the wrapped error reads the same as the
		/// original.
		/// </summary>
		public MachineLearningException(Exception innerException) : base(innerException.Message, innerException)
		{
		}
		public MachineLearningException(string message) : base(message)
		{
		}

		public MachineLearningException(string message, Exception innerException) : base(message, innerException)
		{
		}
	}
}
