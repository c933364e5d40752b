namespace Jallavia.Breeze.Api.ML.Clustering.Utils
{
    /// <summary>
    /// The feature values of one sample to cluster.
    /// </summary>
    public class ClusterXYArray
    {
        public float[] Array { get; init; } = [];

        /// <summary>
        /// The key the clustering methods order the samples by: the sum of the values.
        /// </summary>
        public float SortValue()
        {
            var sum = 0f;
            foreach (var value in Array)
            {
                sum += value;
            }
            return sum;
        }
    }
}
