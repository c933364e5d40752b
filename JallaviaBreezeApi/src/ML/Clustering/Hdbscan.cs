using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Jallavia.Breeze.Api.ML.Clustering.Utils;
using HdbscanSharp.Runner;
using HdbscanSharp.Distance;

namespace Jallavia.Breeze.Api.ML.Clustering
{
    public class Hdbscan : IClustering
    {

        public static void Compute(int numberOfClusters,
              in List<ClusterXYArray> xMatrix, in int[] yMatrix, CancellationToken cancellationToken)
        {
            // Samples are ordered by SortValue, and each feature is widened to double for the
            // distance function. Each keeps its index in xMatrix, where its label is placed back.
            var sorted = xMatrix.Select((xy, index) => (xy, index)).OrderBy(p => p.xy.SortValue()).ToArray();
            var input = sorted.Select(p => p.xy.Array.Select(xx => (double)xx).ToArray()).ToArray();


            // distance can be precalculated to use more memory in order to speed up processing
            var result = HdbscanRunner.Run(new HdbscanParameters<double[]>
            {
                // dataset
                DataSet = input,

                // use manhattan distance to find similarities between data objects
                DistanceFunction = new ManhattanDistance(),

                //Specifies that all distances should be calculated and cached, this will improve speed but higher memory usage
                CacheDistance = true,

                //Maximum number of degrees of parallelism, (0 = 1 core, 1 = 2 cores, -1 = use all cores)
                MaxDegreeOfParallelism = 0,

                // Clustering parameters
                MinPoints = 25,
                MinClusterSize = 25
            });

            // yMatrix must hold one entry per label. Labels follow the sorted order, so each label
            // is written back at the caller's index of its sample.
            for (var i = 0; i < result.Labels.Length; i++)
                yMatrix[sorted[i].index] = result.Labels[i];

        }

    }

}
