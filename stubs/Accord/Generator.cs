// Stands in for Accord.NET's Accord.Math.Random.Generator (package Accord.Math), whose seed GmmClustering and
// KMedoid fix: Accord.NET is not served on these machines. One System.Random, made again from the seed when it is set.
namespace Accord.Math.Random
{
    public static class Generator
    {
        private static int? _seed;

        public static int? Seed
        {
            get => _seed;
            set
            {
                _seed = value;
                Random = value.HasValue ? new System.Random(value.Value) : new System.Random();
            }
        }

        public static System.Random Random { get; private set; } = new();
    }
}
