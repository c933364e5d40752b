/*
 * Checks that each clustering algorithm, called through the static Compute of IClustering,
 * separates two well-apart groups of points. The points come from a fixed seed, and the check
 * reads the labels written into the caller's array. Each group must get exactly one label, the two
 * labels must differ, and the labels must be exactly 1 and 2.
 */
using Jallavia.Breeze.Api.ML.Clustering;
using Jallavia.Breeze.Api.ML.Clustering.Utils;

namespace Jallavia.Breeze.Runtime.Tests;

public class ClusteringTests
{
    // Two groups of 40 points, around (0,0,0) and (10,10,10), given alternately.
    private static List<ClusterXYArray> TwoGroups()
    {
        // A fixed seed makes the points, and so the expected split, the same on every run.
        var random = new Random(1);
        // Even indices fall near 0 and odd near 10: for i = 3 each coordinate is 10 plus a value
        // in [-1, 1), so it lies in [9, 11).
        return Enumerable.Range(0, 80).Select(i => new ClusterXYArray
        {
            Array = Enumerable.Range(0, 3).Select(_ => (i % 2) * 10 + (float)random.NextDouble() * 2 - 1).ToArray()
        }).ToList();
    }

    private static void AssertSplitsIntoTwo<T>(bool labelsInSortedOrder) where T : IClustering
    {
        var samples = TwoGroups();
        var labels = new int[samples.Count];

        // Compute fills labels in place, one entry for each sample at the same index.
        T.Compute(2, in samples, in labels, CancellationToken.None);

        var ordered = labelsInSortedOrder ? samples.OrderBy(s => s.SortValue()).ToList() : samples;
        // The first coordinate lies below 1 for one group and at 9 or above for the other, so a
        // threshold of 5 recovers each point's true group.
        var byGroup = ordered.Select((s, i) => (Far: s.Array[0] > 5, Label: labels[i]))
            .GroupBy(p => p.Far).ToDictionary(g => g.Key, g => g.Select(p => p.Label).Distinct().ToList());
        Assert.Single(byGroup[false]);
        Assert.Single(byGroup[true]);
        Assert.NotEqual(byGroup[false][0], byGroup[true][0]);
        // The labels must start at 1 rather than 0.
        Assert.Equal([1, 2], labels.Distinct().Order());
    }

    [Fact]
    public void GaussianMixtureSplitsTwoGroupsInListOrder() => AssertSplitsIntoTwo<GmmClustering>(false);

    [Fact]
    public void KMedoidSplitsTwoGroupsInListOrder() => AssertSplitsIntoTwo<KMedoid>(false);

    // KMeans sorts the caller's list itself, so its labels follow the list as it is afterwards.
    [Fact]
    public void KMeansSplitsTwoGroups() => AssertSplitsIntoTwo<KMeans>(false);

    [Fact]
    public void HdbscanSplitsTwoGroupsInListOrder() => AssertSplitsIntoTwo<Hdbscan>(false);
}
