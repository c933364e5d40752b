// Stands in for Accord.NET's KMedoids and Seeding (package Accord.MachineLearning), the members KMedoid calls:
// Accord.NET is not served on these machines. The plain algorithm with Accord's default square Euclidean distance:
// PAM BUILD (the one Seeding the code uses) picks the first medoids, then each cluster's medoid moves to its member
// with the least total distance until the medoids move less than Tolerance or MaxIterations is reached.
using System.Threading;
using System.Threading.Tasks;

namespace Accord.MachineLearning
{
    public enum Seeding
    {
        PamBuild
    }

    public class KMedoids
    {
        private readonly int _k;

        public KMedoids(int k)
        {
            _k = k;
        }

        public ParallelOptions ParallelOptions { get; set; } = new();
        public CancellationToken Token { get; set; }
        public double Tolerance { get; set; } = 1e-5;
        public bool ComputeError { get; set; } = true;
        public int MaxIterations { get; set; } = 100;
        public Seeding Initialization { get; set; } = Seeding.PamBuild;

        public KMedoidsClusterCollection Learn(double[][] x)
        {
            var distances = new double[x.Length][];
            Parallel.For(0, x.Length, ParallelOptions, i =>
                distances[i] = x.Select(p => p.Select((v, j) => (v - x[i][j]) * (v - x[i][j])).Sum()).ToArray());

            var medoids = PamBuild(distances);
            for (var iteration = 0; iteration < MaxIterations; iteration++)
            {
                Token.ThrowIfCancellationRequested();
                var labels = Enumerable.Range(0, x.Length).Select(i => Nearest(distances[i], medoids)).ToArray();
                var next = new int[_k];
                Parallel.For(0, _k, ParallelOptions, c =>
                {
                    var members = Enumerable.Range(0, x.Length).Where(i => labels[i] == c).ToArray();
                    next[c] = members.Length == 0 ? medoids[c] : members.MinBy(m => members.Sum(i => distances[m][i]));
                });
                var moved = Enumerable.Range(0, _k).Sum(c => System.Math.Sqrt(distances[medoids[c]][next[c]]));
                medoids = next;
                if (moved <= Tolerance) break;
            }
            return new KMedoidsClusterCollection(medoids.Select(m => x[m]).ToArray());
        }

        private int[] PamBuild(double[][] distances)
        {
            var n = distances.Length;
            var medoids = new List<int> { Enumerable.Range(0, n).MinBy(i => distances[i].Sum()) };
            var nearest = (double[])distances[medoids[0]].Clone();
            while (medoids.Count < _k)
            {
                var candidate = Enumerable.Range(0, n).Where(c => !medoids.Contains(c))
                    .MaxBy(c => Enumerable.Range(0, n).Sum(i => System.Math.Max(nearest[i] - distances[c][i], 0)));
                medoids.Add(candidate);
                for (var i = 0; i < n; i++) nearest[i] = System.Math.Min(nearest[i], distances[candidate][i]);
            }
            return medoids.ToArray();
        }

        private static int Nearest(double[] row, int[] medoids) =>
            Enumerable.Range(0, medoids.Length).MinBy(c => row[medoids[c]]);
    }

    public class KMedoidsClusterCollection
    {
        private readonly double[][] _medoids;

        internal KMedoidsClusterCollection(double[][] medoids)
        {
            _medoids = medoids;
        }

        /// <summary>
        /// Writes the 0-based index of the nearest medoid of each point into result.
        /// </summary>
        public int[] Decide(double[][] input, int[] result)
        {
            for (var i = 0; i < input.Length; i++)
            {
                var point = input[i];
                result[i] = Enumerable.Range(0, _medoids.Length)
                    .MinBy(c => _medoids[c].Select((v, j) => (v - point[j]) * (v - point[j])).Sum());
            }
            return result;
        }
    }
}
