using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Accord.MachineLearning;
using Accord.Math;
using Accord.Statistics.Distributions.Fitting;
using NLog;
using Jallavia.Breeze.Api.ML.Clustering.Utils;

namespace Jallavia.Breeze.Api.ML.Clustering
{
    public abstract class GmmClustering : IClustering
    {
        static GmmClustering()
        {
            // Fixed seed so the random initialization gives the same clusters on every run of the
            // same data.
            Accord.Math.Random.Generator.Seed = 0;
        }

        // create a NLog logger to use in the class
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Fills yMatrix in place with labels 1..numberOfClusters, one per xMatrix entry in the
        /// list's own order.
        /// </summary>
        public static void Compute(int numberOfClusters, in List<ClusterXYArray> xMatrix, in int[] yMatrix, CancellationToken cancellationToken)
        {
            var gmm = new GaussianMixtureModel(numberOfClusters)
            {
                // Configure the learning algorithms options
                ParallelOptions = new ParallelOptions
                {
                    CancellationToken = cancellationToken,
                    MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 2) // use half of the processors to avoid machine being non responsive
                },
                Token = cancellationToken,
                Options = new NormalOptions
                {
                    Shared = true  // Share the covariance matrix across all components
                },
                ComputeLabels = true,  // Perform data labeling for each sample
                Initializations = 1,   // Set the number of random initializations
                MaxIterations = 1,
                UseLogarithm = true,    // Use logarithms to handle very small probabilities
                ComputeLogLikelihood = false // skip calculating of ComputeError step
            };

            var timer = System.Diagnostics.Stopwatch.StartNew();
            // Trains on a copy sorted by SortValue, so the fit does not depend on the order the
            // samples arrive in; xMatrix itself stays unsorted.
            var xMatrixArray = xMatrix.OrderBy(xy => xy.SortValue()).Select(xy => xy.Array.Select(x => (double)x).ToArray()).ToArray();
            timer.Stop();
            // Reads xMatrixArray[0], so an empty xMatrix throws here.
            Logger.Debug($"Data transformation {timer.Elapsed.TotalSeconds:n}s {xMatrixArray.Length}x{xMatrixArray[0].Length}");

            timer.Restart();
            // Use the model's Learn method to train the model
            var clusters = gmm.Learn(xMatrixArray);
            timer.Stop();
            Logger.Debug($"Training clustering model in {timer.Elapsed.TotalSeconds:n}s");

            timer.Restart();
            // Labels are decided on the unsorted list so each label lines up with yMatrix at the
            // same index; yMatrix must be at least xMatrix.Count long.
            clusters.Decide(xMatrix.Select(xy => xy.Array.Select(x => (double)x).ToArray()).ToArray(), yMatrix);

            // Normalize range to 1..n
            for (var i = 0; i < yMatrix.Length; i++)
            {
                // Decide writes 0-based labels; with 3 clusters 0..2 become 1..3.
                yMatrix[i]++;
            }
            timer.Stop();
            Logger.Debug($"Inference done in {timer.Elapsed.TotalSeconds:n}s");
        }

        static void IClustering.Compute(int numberOfClusters, in List<ClusterXYArray> xMatrix, in int[] yMatrix, CancellationToken cancellationToken) =>
            Compute(numberOfClusters, in xMatrix, in yMatrix, cancellationToken);
    }
}
