// Stands in for Microsoft.ML.AutoML (MLContext.Auto(), the multiclass and regression experiments, their settings,
// trainer and metric enums and results), the members TrainHandler calls: Microsoft.ML.AutoML is not served on these
// machines. Each experiment trains Microsoft.ML's own trainers for the algorithms it names, with their default
// options (min-max normalized features for the linear ones), one run per trainer in the order given until MaxExperimentTimeInSeconds is spent, and picks the best run
// by the optimizing metric. Ols and SymbolicSgdLogisticRegression are left out: they need Microsoft.ML.Mkl.Components,
// which is not served either.
using System.Diagnostics;
using Microsoft.ML.Data;

namespace Microsoft.ML.AutoML;

public enum MulticlassClassificationTrainer
{
    AveragedPerceptronOva,
    FastForestOva,
    FastTreeOva,
    LightGbm,
    LinearSupportVectorMachinesOva,
    LbfgsMaximumEntropy,
    LbfgsLogisticRegressionOva,
    SdcaMaximumEntropy,
    SgdCalibratedOva
}

public enum RegressionTrainer
{
    FastForest,
    FastTree,
    FastTreeTweedie,
    LightGbm,
    OnlineGradientDescent,
    LbfgsPoissonRegression,
    StochasticDualCoordinateAscent
}

public enum MulticlassClassificationMetric
{
    MicroAccuracy,
    MacroAccuracy,
    LogLoss,
    LogLossReduction,
    TopKAccuracy
}

public enum RegressionMetric
{
    RSquared,
    MeanAbsoluteError,
    MeanSquaredError,
    RootMeanSquaredError
}

public abstract class ExperimentSettings
{
    public uint MaxExperimentTimeInSeconds { get; set; } = 86400;
    public CancellationToken CancellationToken { get; set; }
}

public class MulticlassExperimentSettings : ExperimentSettings
{
    public MulticlassClassificationMetric OptimizingMetric { get; set; } = MulticlassClassificationMetric.MicroAccuracy;
    public ICollection<MulticlassClassificationTrainer> Trainers { get; } = Enum.GetValues<MulticlassClassificationTrainer>().ToList();
}

public class RegressionExperimentSettings : ExperimentSettings
{
    public RegressionMetric OptimizingMetric { get; set; } = RegressionMetric.RSquared;
    public ICollection<RegressionTrainer> Trainers { get; } = Enum.GetValues<RegressionTrainer>().ToList();
}

public static class MLContextExtension
{
    public static AutoCatalog Auto(this MLContext mlContext) => new(mlContext);
}

public class AutoCatalog
{
    private readonly MLContext _context;

    internal AutoCatalog(MLContext context)
    {
        _context = context;
    }

    public MulticlassClassificationExperiment CreateMulticlassClassificationExperiment(MulticlassExperimentSettings settings) => new(_context, settings);

    public RegressionExperiment CreateRegressionExperiment(RegressionExperimentSettings settings) => new(_context, settings);
}

public class RunDetail<TMetrics>
{
    public string TrainerName { get; init; } = "";
    public double RuntimeInSeconds { get; init; }
    public IEstimator<ITransformer> Estimator { get; init; } = null!;
    public ITransformer? Model { get; init; }
    public TMetrics? ValidationMetrics { get; init; }
    public Exception? Exception { get; init; }
}

public class TrainResult<TMetrics>
{
    public ITransformer? Model { get; init; }
    public TMetrics? ValidationMetrics { get; init; }
    public Exception? Exception { get; init; }
}

public class CrossValidationRunDetail<TMetrics>
{
    public string TrainerName { get; init; } = "";
    public double RuntimeInSeconds { get; init; }
    public IEstimator<ITransformer> Estimator { get; init; } = null!;
    public IEnumerable<TrainResult<TMetrics>> Results { get; init; } = [];
    public Exception? Exception { get; init; }
}

public class ExperimentResult<TMetrics>
{
    public IEnumerable<RunDetail<TMetrics>> RunDetails { get; init; } = [];
    public RunDetail<TMetrics>? BestRun { get; init; }
}

public class CrossValidationExperimentResult<TMetrics>
{
    public IEnumerable<CrossValidationRunDetail<TMetrics>> RunDetails { get; init; } = [];
    public CrossValidationRunDetail<TMetrics>? BestRun { get; init; }
}

public abstract class ExperimentBase<TMetrics, TTrainer> where TMetrics : class
{
    protected readonly MLContext Context;
    private readonly ExperimentSettings _settings;
    private readonly ICollection<TTrainer> _trainers;

    private protected ExperimentBase(MLContext context, ExperimentSettings settings, ICollection<TTrainer> trainers)
    {
        Context = context;
        _settings = settings;
        _trainers = trainers;
    }

    protected abstract (string Name, IEstimator<ITransformer> Estimator) Pipeline(TTrainer trainer, string labelColumnName);
    protected abstract TMetrics Evaluate(IDataView scored, string labelColumnName);
    protected abstract IEnumerable<(ITransformer Model, TMetrics Metrics)> CrossValidate(IDataView data, IEstimator<ITransformer> estimator, int folds, string labelColumnName);

    // The optimizing metric, turned so that a larger value is always the better run.
    protected abstract double Score(TMetrics metrics);

    /// <summary>
    /// Validates on a fifth of the training data, split off with the context's seed.
    /// </summary>
    public ExperimentResult<TMetrics> Execute(IDataView trainData, string labelColumnName = "Label")
    {
        var split = Context.Data.TrainTestSplit(trainData, 0.2);
        return Execute(split.TrainSet, split.TestSet, labelColumnName);
    }

    /// <summary>
    /// Unlike AutoML, whose Execute overloads can also take a progress handler that is told of each
    /// finished run, this stub has no way to report runs while the experiment goes on. The caller
    /// sees them only in the returned result.
    /// </summary>
    public ExperimentResult<TMetrics> Execute(IDataView trainData, IDataView validationData, string labelColumnName = "Label")
    {
        var runs = Run(labelColumnName, (name, estimator, watch) =>
        {
            var model = estimator.Fit(trainData);
            var metrics = Evaluate(model.Transform(validationData), labelColumnName);
            return new RunDetail<TMetrics> { TrainerName = name, Estimator = estimator, Model = model, ValidationMetrics = metrics, RuntimeInSeconds = watch.Elapsed.TotalSeconds };
        }, (name, estimator, e) => new RunDetail<TMetrics> { TrainerName = name, Estimator = estimator, Exception = e });
        return new ExperimentResult<TMetrics>
        {
            RunDetails = runs,
            BestRun = runs.Where(r => r.ValidationMetrics != null).MaxBy(r => Score(r.ValidationMetrics!))
        };
    }

    public CrossValidationExperimentResult<TMetrics> Execute(IDataView trainData, uint numberOfCVFolds, string labelColumnName = "Label")
    {
        var runs = Run(labelColumnName, (name, estimator, watch) =>
        {
            var results = CrossValidate(trainData, estimator, (int)numberOfCVFolds, labelColumnName)
                .Select(f => new TrainResult<TMetrics> { Model = f.Model, ValidationMetrics = f.Metrics }).ToList();
            return new CrossValidationRunDetail<TMetrics> { TrainerName = name, Estimator = estimator, Results = results, RuntimeInSeconds = watch.Elapsed.TotalSeconds };
        }, (name, estimator, e) => new CrossValidationRunDetail<TMetrics> { TrainerName = name, Estimator = estimator, Exception = e });
        return new CrossValidationExperimentResult<TMetrics>
        {
            RunDetails = runs,
            BestRun = runs.Where(r => r.Exception == null).MaxBy(r => r.Results.Average(f => Score(f.ValidationMetrics!)))
        };
    }

    // One run per trainer until the time is spent; a run that throws is kept with its exception.
    private List<TRun> Run<TRun>(string labelColumnName, Func<string, IEstimator<ITransformer>, Stopwatch, TRun> train,
        Func<string, IEstimator<ITransformer>, Exception, TRun> failed)
    {
        var experiment = Stopwatch.StartNew();
        var runs = new List<TRun>();
        foreach (var trainer in _trainers)
        {
            if (_settings.CancellationToken.IsCancellationRequested ||
                (runs.Count > 0 && experiment.Elapsed.TotalSeconds >= _settings.MaxExperimentTimeInSeconds))
                break;
            var (name, estimator) = Pipeline(trainer, labelColumnName);
            var watch = Stopwatch.StartNew();
            try
            {
                runs.Add(train(name, estimator, watch));
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                runs.Add(failed(name, estimator, e));
            }
        }
        return runs;
    }
}

public class MulticlassClassificationExperiment : ExperimentBase<MulticlassClassificationMetrics, MulticlassClassificationTrainer>
{
    private readonly MulticlassExperimentSettings _settings;

    internal MulticlassClassificationExperiment(MLContext context, MulticlassExperimentSettings settings) : base(context, settings, settings.Trainers)
    {
        _settings = settings;
    }

    // As AutoML builds it: the label mapped to a key before the trainer and the predicted key mapped back after it;
    // the linear trainers get min-max normalized features.
    protected override (string Name, IEstimator<ITransformer> Estimator) Pipeline(MulticlassClassificationTrainer trainer, string labelColumnName)
    {
        var binary = Context.BinaryClassification.Trainers;
        var multi = Context.MulticlassClassification.Trainers;
        (string Name, IEstimator<ITransformer> Estimator) named = trainer switch
        {
            MulticlassClassificationTrainer.AveragedPerceptronOva => ("AveragedPerceptronOva", multi.OneVersusAll(binary.AveragedPerceptron(), labelColumnName)),
            MulticlassClassificationTrainer.FastForestOva => ("FastForestOva", multi.OneVersusAll(binary.FastForest(), labelColumnName)),
            MulticlassClassificationTrainer.FastTreeOva => ("FastTreeOva", multi.OneVersusAll(binary.FastTree(), labelColumnName)),
            MulticlassClassificationTrainer.LightGbm => ("LightGbmMulti", multi.LightGbm(labelColumnName)),
            MulticlassClassificationTrainer.LinearSupportVectorMachinesOva => ("LinearSvmOva", multi.OneVersusAll(binary.LinearSvm(), labelColumnName)),
            MulticlassClassificationTrainer.LbfgsMaximumEntropy => ("LbfgsMaximumEntropyMulti", multi.LbfgsMaximumEntropy(labelColumnName)),
            MulticlassClassificationTrainer.LbfgsLogisticRegressionOva => ("LbfgsLogisticRegressionOva", multi.OneVersusAll(binary.LbfgsLogisticRegression(), labelColumnName)),
            MulticlassClassificationTrainer.SdcaMaximumEntropy => ("SdcaMaximumEntropyMulti", multi.SdcaMaximumEntropy(labelColumnName)),
            MulticlassClassificationTrainer.SgdCalibratedOva => ("SgdCalibratedOva", multi.OneVersusAll(binary.SgdCalibrated(), labelColumnName)),
            _ => throw new ArgumentOutOfRangeException(nameof(trainer))
        };
        // No featurization comes before the trainer in this stub. The data must already hold a
        // numeric vector column named Features, which every trainer here reads by default. AutoML
        // instead builds that column itself from the other columns of the data.
        var start = Context.Transforms.Conversion.MapValueToKey(labelColumnName);
        var fitted = named.Name.Contains("Tree") || named.Name.Contains("Forest") || named.Name.StartsWith("LightGbm")
            ? start.Append(named.Estimator)
            : start.Append(Context.Transforms.NormalizeMinMax("Features")).Append(named.Estimator);
        return (named.Name, fitted.Append(Context.Transforms.Conversion.MapKeyToValue("PredictedLabel")));
    }

    protected override MulticlassClassificationMetrics Evaluate(IDataView scored, string labelColumnName) =>
        Context.MulticlassClassification.Evaluate(scored, labelColumnName);

    protected override IEnumerable<(ITransformer Model, MulticlassClassificationMetrics Metrics)> CrossValidate(IDataView data, IEstimator<ITransformer> estimator, int folds, string labelColumnName) =>
        Context.MulticlassClassification.CrossValidate(data, estimator, folds, labelColumnName).Select(f => ((ITransformer)f.Model, f.Metrics));

    protected override double Score(MulticlassClassificationMetrics metrics) => _settings.OptimizingMetric switch
    {
        MulticlassClassificationMetric.MicroAccuracy => metrics.MicroAccuracy,
        MulticlassClassificationMetric.MacroAccuracy => metrics.MacroAccuracy,
        MulticlassClassificationMetric.LogLoss => -metrics.LogLoss,
        MulticlassClassificationMetric.LogLossReduction => metrics.LogLossReduction,
        MulticlassClassificationMetric.TopKAccuracy => metrics.TopKAccuracy,
        _ => throw new ArgumentOutOfRangeException()
    };
}

public class RegressionExperiment : ExperimentBase<RegressionMetrics, RegressionTrainer>
{
    private readonly RegressionExperimentSettings _settings;

    internal RegressionExperiment(MLContext context, RegressionExperimentSettings settings) : base(context, settings, settings.Trainers)
    {
        _settings = settings;
    }

    // The linear trainers get min-max normalized features, as AutoML gives them.
    protected override (string Name, IEstimator<ITransformer> Estimator) Pipeline(RegressionTrainer trainer, string labelColumnName)
    {
        // As in the multiclass pipeline, no featurization is added here. A Features column must
        // already be in the data, where AutoML would build it from the other columns.
        var trainers = Context.Regression.Trainers;
        var normalize = Context.Transforms.NormalizeMinMax("Features");
        return trainer switch
        {
            RegressionTrainer.FastForest => ("FastForestRegression", trainers.FastForest(labelColumnName)),
            RegressionTrainer.FastTree => ("FastTreeRegression", trainers.FastTree(labelColumnName)),
            RegressionTrainer.FastTreeTweedie => ("FastTreeTweedieRegression", trainers.FastTreeTweedie(labelColumnName)),
            RegressionTrainer.LightGbm => ("LightGbmRegression", trainers.LightGbm(labelColumnName)),
            RegressionTrainer.OnlineGradientDescent => ("OnlineGradientDescentRegression", normalize.Append(trainers.OnlineGradientDescent(labelColumnName))),
            RegressionTrainer.LbfgsPoissonRegression => ("LbfgsPoissonRegression", normalize.Append(trainers.LbfgsPoissonRegression(labelColumnName))),
            RegressionTrainer.StochasticDualCoordinateAscent => ("SdcaRegression", normalize.Append(trainers.Sdca(labelColumnName))),
            _ => throw new ArgumentOutOfRangeException(nameof(trainer))
        };
    }

    protected override RegressionMetrics Evaluate(IDataView scored, string labelColumnName) =>
        Context.Regression.Evaluate(scored, labelColumnName);

    protected override IEnumerable<(ITransformer Model, RegressionMetrics Metrics)> CrossValidate(IDataView data, IEstimator<ITransformer> estimator, int folds, string labelColumnName) =>
        Context.Regression.CrossValidate(data, estimator, folds, labelColumnName).Select(f => ((ITransformer)f.Model, f.Metrics));

    protected override double Score(RegressionMetrics metrics) => _settings.OptimizingMetric switch
    {
        RegressionMetric.RSquared => metrics.RSquared,
        RegressionMetric.MeanAbsoluteError => -metrics.MeanAbsoluteError,
        RegressionMetric.MeanSquaredError => -metrics.MeanSquaredError,
        RegressionMetric.RootMeanSquaredError => -metrics.RootMeanSquaredError,
        _ => throw new ArgumentOutOfRangeException()
    };
}
