/*
 * Clusters feature vectors with Accord's k-medoids and writes 1-based cluster numbers into
 * yMatrix. Training uses a copy sorted by SortValue, but the model is applied to the list in its
 * given order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Accord.MachineLearning;
using Accord.Math;
using NLog;
using Jallavia.Breeze.Api.ML.Clustering.Utils;

namespace Jallavia.Breeze.Api.ML.Clustering
{
    public abstract class KMedoid : IClustering
    {
        static KMedoid()
        {
            // Seeds Accord's shared global random generator so that PAM initialization is
            // repeatable; GmmClustering sets the same global seed.
            Accord.Math.Random.Generator.Seed = 0;
        }

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static void Compute(int numberOfClusters, in List<ClusterXYArray> xMatrix, in int[] yMatrix, CancellationToken cancellationToken)
        {
            var kMedoids = new KMedoids(numberOfClusters)
            {
                // Configure the learning algorithms options
                ParallelOptions = new ParallelOptions
                {
                    CancellationToken = cancellationToken,
                    MaxDegreeOfParallelism = Math.Max(1, Environment.ProcessorCount / 2) // use half of the processors to avoid machine being non responsive
                },
                Token = cancellationToken,
                Tolerance = 0.2,// Stopping criterion: difference of medoids between two iterations
                ComputeError = false,// Disabling this makes convergence faster
                MaxIterations = 1, // Set the number of iterations
                Initialization = Seeding.PamBuild
            };

            // The timed span covers both the conversion to doubles and the training.
            var timer = System.Diagnostics.Stopwatch.StartNew();
            var data = xMatrix.OrderBy(xy => xy.SortValue()).Select(xy => xy.Array.Select(x => (double)x).ToArray()).ToArray();

            var clusters = kMedoids.Learn(data);
            timer.Stop();
            Logger.Debug($"Training clustering model in {timer.Elapsed.TotalSeconds:n}s");
            timer.Restart();
            // Decide uses the unsorted list, so yMatrix[i] belongs to xMatrix[i] as passed in.
            // yMatrix should have exactly xMatrix.Count entries, since the loop below shifts every
            // element.
            clusters.Decide(xMatrix.Select(xy => xy.Array.Select(x => (double)x).ToArray()).ToArray(), yMatrix);
            // Normalize range to 1..n
            for (var i = 0; i < yMatrix.Length; i++)
            {
                // Shifts Accord's 0-based labels, so clusters 0, 1 and 2 become 1, 2 and 3.
                yMatrix[i]++;
            }
            timer.Stop();
            Logger.Debug($"Inference done in {timer.Elapsed.TotalSeconds:n}s");
        }

        static void IClustering.Compute(int numberOfClusters, in List<ClusterXYArray> xMatrix, in int[] yMatrix, CancellationToken cancellationToken) =>
            Compute(numberOfClusters, in xMatrix, in yMatrix, cancellationToken);
    }
}
