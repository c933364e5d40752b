using System.Collections.Generic;
using System.Threading;

namespace Jallavia.Breeze.Api.ML.Clustering.Utils
{
    /// <summary>
    /// A clustering method: writes one cluster label per sample of xMatrix into yMatrix.
    /// </summary>
    public interface IClustering
    {
        static abstract void Compute(int numberOfClusters, in List<ClusterXYArray> xMatrix, in int[] yMatrix, CancellationToken cancellationToken);
    }
}
