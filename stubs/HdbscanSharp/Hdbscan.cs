// Stands in for HdbscanSharp (HdbscanRunner, HdbscanParameters, HdbscanResult, ManhattanDistance), the members the
// Hdbscan clustering calls: HdbscanSharp is not served on these machines. HDBSCAN* in its plainest form: core
// distances to the MinPoints-th nearest point, a minimum spanning tree of mutual reachability distances, the tree
// condensed with MinClusterSize, and the clusters of most stability picked. Labels: 0 is noise, clusters 1..n.
using System.Threading.Tasks;
using HdbscanSharp.Distance;

namespace HdbscanSharp.Distance
{
    public interface IDistanceCalculator<in T>
    {
        double ComputeDistance(int indexOne, int indexTwo, T attributesOne, T attributesTwo);
    }

    public class ManhattanDistance : IDistanceCalculator<double[]>
    {
        public double ComputeDistance(int indexOne, int indexTwo, double[] attributesOne, double[] attributesTwo) =>
            attributesOne.Select((v, i) => Math.Abs(v - attributesTwo[i])).Sum();
    }
}

namespace HdbscanSharp.Runner
{
    public class HdbscanParameters<T>
    {
        public T[] DataSet { get; set; } = [];
        public IDistanceCalculator<T> DistanceFunction { get; set; } = null!;
        /// <summary>
        /// This stub ignores CacheDistance and always computes and holds the full n-by-n distance
        /// matrix, whereas HdbscanSharp uses it to choose whether to cache distances.
        /// </summary>
        public bool CacheDistance { get; set; }
        public int MaxDegreeOfParallelism { get; set; } = 1;
        public int MinPoints { get; set; }
        public int MinClusterSize { get; set; }
    }

    /// <summary>
    /// Only Labels is filled in this stub. HdbscanSharp's result also carries outlier scores and a
    /// flag for infinite stability.
    /// </summary>
    public class HdbscanResult
    {
        public int[] Labels { get; init; } = [];
    }

    public static class HdbscanRunner
    {
        public static HdbscanResult Run<T>(HdbscanParameters<T> parameters)
        {
            var data = parameters.DataSet;
            var n = data.Length;
            // 0 = 1 core, 1 = 2 cores, -1 = all cores.
            var parallel = new ParallelOptions
            {
                MaxDegreeOfParallelism = parameters.MaxDegreeOfParallelism < 0 ? -1 : parameters.MaxDegreeOfParallelism + 1
            };
            var distances = new double[n][];
            Parallel.For(0, n, parallel, i => distances[i] = Enumerable.Range(0, n)
                .Select(j => parameters.DistanceFunction.ComputeDistance(i, j, data[i], data[j])).ToArray());
            var core = distances.Select(row => row.Order().ElementAt(Math.Min(parameters.MinPoints, n) - 1)).ToArray();
            double Reach(int a, int b) => Math.Max(Math.Max(core[a], core[b]), distances[a][b]);

            // Prim's minimum spanning tree; edges sorted by weight, then joined bottom up into a single-linkage tree.
            var edges = new List<(int A, int B, double W)>();
            var inTree = new bool[n];
            var best = Enumerable.Repeat(double.PositiveInfinity, n).ToArray();
            var from = new int[n];
            for (int added = 0, current = 0; added < n - 1; added++)
            {
                inTree[current] = true;
                var next = -1;
                for (var j = 0; j < n; j++)
                {
                    if (inTree[j]) continue;
                    var w = Reach(current, j);
                    if (w < best[j]) (best[j], from[j]) = (w, current);
                    if (next < 0 || best[j] < best[next]) next = j;
                }
                edges.Add((from[next], next, best[next]));
                current = next;
            }
            edges.Sort((x, y) => x.W.CompareTo(y.W));

            var parent = Enumerable.Range(0, 2 * n - 1).ToArray();
            int Find(int i) => parent[i] == i ? i : parent[i] = Find(parent[i]);
            var children = new (int Left, int Right, double Distance)[n - 1];
            var size = Enumerable.Repeat(1, 2 * n - 1).ToArray();
            for (var e = 0; e < edges.Count; e++)
            {
                var (left, right) = (Find(edges[e].A), Find(edges[e].B));
                children[e] = (left, right, edges[e].W);
                size[n + e] = size[left] + size[right];
                parent[left] = parent[right] = n + e;
            }

            // Condensed tree: a split where both sides hold MinClusterSize points makes two new clusters; smaller
            // sides fall out of the cluster at lambda = 1 / distance.
            var lambdaCap = double.MaxValue / (n + 1);
            // Zero distances get the capped lambda, so stability here always stays finite and
            // nothing reports infinite stability, unlike HdbscanSharp, which flags it.
            double Lambda(double d) => d > 0 ? Math.Min(1 / d, lambdaCap) : lambdaCap;
            var birth = new List<double> { 0 };
            var clusterParent = new List<int> { -1 };
            var stability = new List<double> { 0 };
            var pointCluster = new int[n];
            var stack = new Stack<(int Node, int Cluster)>();
            stack.Push((2 * n - 2, 0));
            while (stack.Count > 0)
            {
                var (node, cluster) = stack.Pop();
                if (node < n)
                {
                    pointCluster[node] = cluster;
                    continue;
                }
                var (left, right, distance) = children[node - n];
                var lambda = Lambda(distance);
                var big = new[] { left, right }.Where(c => size[c] >= parameters.MinClusterSize).ToArray();
                if (big.Length == 2)
                {
                    stability[cluster] += (lambda - birth[cluster]) * size[node];
                    foreach (var child in big)
                    {
                        birth.Add(lambda);
                        clusterParent.Add(cluster);
                        stability.Add(0);
                        stack.Push((child, birth.Count - 1));
                    }
                    continue;
                }
                foreach (var child in new[] { left, right }.Except(big))
                {
                    foreach (var point in Leaves(child, n, children))
                    {
                        pointCluster[point] = cluster;
                        stability[cluster] += lambda - birth[cluster];
                    }
                }
                if (big.Length == 1) stack.Push((big[0], cluster));
            }

            // Excess of mass: children before parents; a cluster is kept when it is at least as stable as its
            // kept descendants together. The root is never kept.
            var selected = new bool[birth.Count];
            var subtree = stability.ToArray();
            for (var c = birth.Count - 1; c > 0; c--)
            {
                var childSum = Enumerable.Range(c + 1, birth.Count - c - 1).Where(k => clusterParent[k] == c).Sum(k => subtree[k]);
                var isLeaf = !clusterParent.Contains(c);
                if (isLeaf || stability[c] >= childSum) selected[c] = true;
                else subtree[c] = childSum;
            }
            for (var c = 1; c < birth.Count; c++)
            {
                for (var a = clusterParent[c]; a > 0; a = clusterParent[a])
                {
                    if (selected[a]) selected[c] = false;
                }
            }
            var labelOf = new int[birth.Count];
            var label = 0;
            for (var c = 1; c < birth.Count; c++)
            {
                if (selected[c]) labelOf[c] = ++label;
            }
            var labels = new int[n];
            for (var i = 0; i < n; i++)
            {
                for (var c = pointCluster[i]; c > 0 && labels[i] == 0; c = clusterParent[c])
                    labels[i] = labelOf[c];
            }
            return new HdbscanResult { Labels = labels };
        }

        private static IEnumerable<int> Leaves(int node, int n, (int Left, int Right, double Distance)[] children)
        {
            var stack = new Stack<int>();
            stack.Push(node);
            while (stack.Count > 0)
            {
                var current = stack.Pop();
                if (current < n)
                {
                    yield return current;
                    continue;
                }
                stack.Push(children[current - n].Left);
                stack.Push(children[current - n].Right);
            }
        }
    }
}
