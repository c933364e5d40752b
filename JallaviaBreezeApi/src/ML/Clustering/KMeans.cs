/*
 * Assigns each feature vector to one of numberOfClusters groups with ML.NET. The list is sorted in
 * place by SortValue, projected onto at most ten principal components and clustered by k-means
 * with k-means++ initialization. Each vector is then predicted one at a time, and its cluster goes
 * into yMatrix at the same index. Training input and prediction input both pass through the single
 * reused predictOnObject buffer. Two ML.NET failures caused by too few distinct samples are
 * rethrown as a MachineLearningException.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Microsoft.ML;
using Microsoft.ML.Data;
using NLog;
using Jallavia.Breeze.Api.ML.Clustering.Utils;
using Jallavia.Breeze.Api.ML.Train;

namespace Jallavia.Breeze.Api.ML.Clustering
{
    public abstract class KMeans : IClustering
    {
        // create a NLog logger to use in the class
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        private class ClusteringModel
        {
            [ColumnName("PredictedLabel")] public uint PredictedClusterId;

            public float[] Features;
        }

        private class ClusterPrediction
        {
            [ColumnName("PredictedLabel")] public uint PredictedClusterId;
            [ColumnName("Score")] public float[] Distances;
        }

        public static void Compute(int numberOfClusters, in List<ClusterXYArray> xMatrix, in int[] yMatrix, CancellationToken cancellationToken)
        {
            // The sort works in place, so the caller's list comes back reordered and the yMatrix
            // entries match that new order.
            xMatrix.Sort((x, y) => x.SortValue().CompareTo(y.SortValue()));

            // A fixed seed makes training repeatable for the same input.
            var ctx = new MLContext(0);

            var xArrayLength = xMatrix[0].Array.Length;

            // Byte count for Buffer.BlockCopy: 18 float features give 72 bytes. Every array in
            // xMatrix must hold at least xArrayLength values.
            var numberOfElementsToCopy = xArrayLength * sizeof(float);

            var schema =
                SchemaDefinition.Create(typeof(ClusteringModel));
            // Declares Features as a vector of known length, taken from the first array, which the
            // projection and the trainer rely on.
            schema["Features"].ColumnType =
                new VectorDataViewType(NumberDataViewType.Single, xArrayLength);

            // Create MLNET options.
            var options = new Microsoft.ML.Trainers.KMeansTrainer.Options
            {
                NumberOfClusters = numberOfClusters,
                OptimizationTolerance = 1E-06f,
                InitializationAlgorithm =
                    Microsoft.ML.Trainers.KMeansTrainer.InitializationAlgorithm.KMeansPlusPlus
            };

            ClusteringModel predictOnObject = new()
            {
                Features = new float[xMatrix[0].Array.Length]
            };

            var data =
                ctx.Data.LoadFromEnumerable(ClusteringModelGenerator(xMatrix), schema);

            // Rank is capped at the feature count: 18 features project to 10 dimensions, while 4
            // features stay at 4.
            var kmeansTrainerEstimator = ctx.Transforms
                .ProjectToPrincipalComponents("Features",
                    rank: Math.Min(10, xArrayLength) /* rank must be less or equal to length of Features */)
                .AppendCacheCheckpoint(ctx) // <- cache checkpoint between dimension reduction and kmeans
                .Append(ctx.Clustering.Trainers.KMeans(options),
                    TransformerScope.Everything);


            System.Diagnostics.Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();

            try
            {
                var model = kmeansTrainerEstimator.Fit(data);
                timer.Stop();
                Logger.Debug($"Training clustering model and pca in {timer.Elapsed.TotalSeconds:n}s");
                timer.Restart();
                var predictionEngine =
                    ctx.Model.CreatePredictionEngine<ClusteringModel,
                        ClusterPrediction>(model, data.Schema);

                var clusterPrediction = new ClusterPrediction();

                // Only this loop checks the token; on cancellation the remaining yMatrix entries
                // keep their previous values.
                for (var i = 0; i < xMatrix.Count && !cancellationToken.IsCancellationRequested; i++)
                {
                    // copy child value array to same buffer as parent value array to avoid allocations
                    Buffer.BlockCopy(xMatrix[i].Array, 0, predictOnObject.Features, 0, numberOfElementsToCopy);
                    predictionEngine.Predict(predictOnObject, ref clusterPrediction);
                    // Stores ML.NET's predicted label unchanged as the cluster number.
                    yMatrix[i] = (int)clusterPrediction.PredictedClusterId;
                }

                timer.Stop();
                Logger.Debug($"Applying model done in: {timer.Elapsed.TotalSeconds:n}s");
            }
            catch (InvalidOperationException ex) when (
                ex.Message.StartsWith("Not enough distinct instances to populate")
                ||
                ex.Message == "Failed to initialize clusters: too few examples")
            {
                //ML.NET is failing with these kind of values. Return generic error to let the user know.
                // example value  ToString; -0.8077466,0.18289708,-0.2323821,0.2296006,0.3016261,0.20682228,0.3931527,0.016517298,0.27584487,-0.07393389,-0.46529356,0.34980506,0.31043452,0.12056651,-0.14543763,-0.27184033,-0.53394306,0.16178134
                // example Exception ToString; Not enough distinct instances to populate 9 clusters; distinct: 5
                throw new TrainHandler.MachineLearningException(ex);
            }

            // Yields the same object each time with the next row copied into it, so a consumer
            // must read each row before advancing.
            IEnumerable<ClusteringModel> ClusteringModelGenerator(List<ClusterXYArray> xMatrix)
            {
                for (var i = 0; i < xMatrix.Count; i++)
                {
                    // copy child value array to same buffer as parent value array to avoid allocations
                    Buffer.BlockCopy(xMatrix[i].Array, 0, predictOnObject.Features, 0, numberOfElementsToCopy);
                    yield return predictOnObject;
                }
            }
        }

        /// <summary>
        /// Explicit static interface implementation that forwards to the public Compute.
        /// </summary>
        static void IClustering.Compute(int numberOfClusters, in List<ClusterXYArray> xMatrix, in int[] yMatrix, CancellationToken cancellationToken) =>
            Compute(numberOfClusters, in xMatrix, in yMatrix, cancellationToken);
    }
}
