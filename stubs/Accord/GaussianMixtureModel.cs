// Stands in for Accord.NET's GaussianMixtureModel (packages Accord.MachineLearning, Accord.Statistics), the members
// GmmClustering calls: Accord.NET is not served on these machines. The plain algorithm as Accord runs it: k-means
// from the seeded Generator gives the first means, proportions and covariance, then MaxIterations rounds of
// expectation-maximization, in logarithms, with one covariance shared by all components when NormalOptions.Shared
// is set.
using System.Threading;
using System.Threading.Tasks;
using Accord.Statistics.Distributions.Fitting;
using MathNet.Numerics.LinearAlgebra;

namespace Accord.Statistics.Distributions.Fitting
{
    public class NormalOptions
    {
        public bool Shared { get; set; }
    }
}

namespace Accord.MachineLearning
{
    public class GaussianMixtureModel
    {
        private readonly int _k;

        public GaussianMixtureModel(int components)
        {
            _k = components;
        }

        public ParallelOptions ParallelOptions { get; set; } = new();
        public CancellationToken Token { get; set; }
        public NormalOptions Options { get; set; } = new();
        public bool ComputeLabels { get; set; }
        public int Initializations { get; set; } = 3;
        public int MaxIterations { get; set; } = 100;
        /// <summary>
        /// UseLogarithm is stored but never read: this stub always runs expectation-maximization in
        /// logarithms, whereas Accord computes without logarithms when it is set to false.
        /// </summary>
        public bool UseLogarithm { get; set; } = true;
        public bool ComputeLogLikelihood { get; set; } = true;

        public GaussianClusterCollection Learn(double[][] x)
        {
            GaussianClusterCollection? best = null;
            for (var init = 0; init < System.Math.Max(1, Initializations); init++)
            {
                var clusters = LearnOnce(x);
                if (best == null || clusters.LogLikelihood(x) > best.LogLikelihood(x))
                    best = clusters;
            }
            return best!;
        }

        private GaussianClusterCollection LearnOnce(double[][] x)
        {
            var labels = KMeansLabels(x);
            var resp = new double[x.Length][];
            for (var i = 0; i < x.Length; i++)
            {
                resp[i] = new double[_k];
                resp[i][labels[i]] = 1;
            }
            var clusters = MaximizationStep(x, resp);
            for (var iteration = 0; iteration < MaxIterations; iteration++)
            {
                Token.ThrowIfCancellationRequested();
                Parallel.For(0, x.Length, ParallelOptions, i =>
                {
                    var logs = clusters.LogJoint(x[i]);
                    var max = logs.Max();
                    var sum = logs.Sum(l => System.Math.Exp(l - max));
                    for (var c = 0; c < _k; c++)
                        resp[i][c] = System.Math.Exp(logs[c] - max) / sum;
                });
                clusters = MaximizationStep(x, resp);
            }
            return clusters;
        }

        // k-means++ seeding from the seeded Generator, then Lloyd iterations until no label changes (at most 100).
        private int[] KMeansLabels(double[][] x)
        {
            var random = Accord.Math.Random.Generator.Random;
            var centroids = new List<double[]> { x[random.Next(x.Length)] };
            while (centroids.Count < _k)
            {
                var d2 = x.Select(p => centroids.Min(c => SquareDistance(p, c))).ToArray();
                var target = random.NextDouble() * d2.Sum();
                var pick = 0;
                for (var acc = d2[0]; acc < target && pick < x.Length - 1; acc += d2[++pick]) { }
                centroids.Add(x[pick]);
            }
            var labels = new int[x.Length];
            for (var iteration = 0; iteration < 100; iteration++)
            {
                Token.ThrowIfCancellationRequested();
                var changed = 0;
                Parallel.For(0, x.Length, ParallelOptions, i =>
                {
                    var nearest = Enumerable.Range(0, _k).MinBy(c => SquareDistance(x[i], centroids[c]));
                    if (nearest != labels[i] || iteration == 0) Interlocked.Increment(ref changed);
                    labels[i] = nearest;
                });
                if (changed == 0) break;
                for (var c = 0; c < _k; c++)
                {
                    var members = x.Where((_, i) => labels[i] == c).ToArray();
                    if (members.Length > 0)
                        centroids[c] = Enumerable.Range(0, x[0].Length).Select(j => members.Average(m => m[j])).ToArray();
                }
            }
            return labels;
        }

        private static double SquareDistance(double[] a, double[] b) => a.Select((v, j) => (v - b[j]) * (v - b[j])).Sum();

        private GaussianClusterCollection MaximizationStep(double[][] x, double[][] resp)
        {
            var d = x[0].Length;
            var weights = new double[_k];
            var means = new Vector<double>[_k];
            var covariances = new Matrix<double>[_k];
            for (var c = 0; c < _k; c++)
            {
                var mean = Vector<double>.Build.Dense(d);
                for (var i = 0; i < x.Length; i++)
                {
                    weights[c] += resp[i][c];
                    mean += resp[i][c] * Vector<double>.Build.DenseOfArray(x[i]);
                }
                means[c] = mean / weights[c];
                var covariance = Matrix<double>.Build.Dense(d, d);
                for (var i = 0; i < x.Length; i++)
                {
                    var diff = Vector<double>.Build.DenseOfArray(x[i]) - means[c];
                    covariance += resp[i][c] * diff.OuterProduct(diff);
                }
                covariances[c] = covariance;
            }
            if (Options.Shared)
            {
                var shared = covariances.Aggregate((a, b) => a + b) / x.Length;
                for (var c = 0; c < _k; c++) covariances[c] = shared;
            }
            else
            {
                for (var c = 0; c < _k; c++) covariances[c] /= weights[c];
            }
            return new GaussianClusterCollection(weights.Select(w => w / x.Length).ToArray(), means, covariances);
        }
    }

    public class GaussianClusterCollection
    {
        private readonly double[] _logProportions;
        private readonly Vector<double>[] _means;
        private readonly Matrix<double>[] _inverses;
        private readonly double[] _logNormalizers;

        internal GaussianClusterCollection(double[] proportions, Vector<double>[] means, Matrix<double>[] covariances)
        {
            _logProportions = proportions.Select(p => System.Math.Log(p)).ToArray();
            _means = means;
            var cholesky = covariances.Select(c => c.Cholesky()).ToArray();
            _inverses = cholesky.Select(c => c.Solve(Matrix<double>.Build.DenseIdentity(means[0].Count))).ToArray();
            _logNormalizers = cholesky.Select(c => -0.5 * (means[0].Count * System.Math.Log(2 * System.Math.PI) + c.DeterminantLn)).ToArray();
        }

        internal double[] LogJoint(double[] x)
        {
            var point = Vector<double>.Build.DenseOfArray(x);
            return _means.Select((mean, c) =>
            {
                var diff = point - mean;
                return _logProportions[c] + _logNormalizers[c] - 0.5 * diff.DotProduct(_inverses[c] * diff);
            }).ToArray();
        }

        internal double LogLikelihood(double[][] x) => x.Sum(p =>
        {
            var logs = LogJoint(p);
            var max = logs.Max();
            return max + System.Math.Log(logs.Sum(l => System.Math.Exp(l - max)));
        });

        /// <summary>
        /// Writes the 0-based index of the most probable component of each point into result.
        /// </summary>
        public int[] Decide(double[][] input, int[] result)
        {
            for (var i = 0; i < input.Length; i++)
            {
                var logs = LogJoint(input[i]);
                result[i] = System.Array.IndexOf(logs, logs.Max());
            }
            return result;
        }
    }
}
