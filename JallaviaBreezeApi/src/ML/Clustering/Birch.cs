/*
 * Keeps BIRCH-style clustering features: each data point becomes an entry holding its count, its
 * sum and its pointwise sum of squares, and entries combine by adding these fields.
 */
using MathNet.Numerics.LinearAlgebra;
using System.Collections.Generic;

namespace Jallavia.Breeze.Api.ML.Clustering
{
    public class Birch
    {
        private int maxEntries;
        private double branchingFactor;
        private CFNode rootNode;

        public Birch(int maxEntries, double branchingFactor)
        {
            this.maxEntries = maxEntries;
            this.branchingFactor = branchingFactor;
            this.rootNode = new CFNode(maxEntries);
        }

        public void AddDataPoint(Vector<double> dataPoint)
        {
            // A single point has N = 1, LS equal to the point and SS equal to its squared
            // components, so (1, 2) gives SS = (1, 4).
            var point = new CFEntry(1, dataPoint, dataPoint.PointwisePower(2));
            InsertEntry(rootNode, point);
        }

        public void BuildClusterHierarchy()
        {
        }

        private void InsertEntry(CFNode node, CFEntry entry)
        {
        }

        private double Distance(CFEntry a, CFEntry b)
        {
            // Compares entries by the Euclidean distance between their centroids LS / N, so N must
            // be non-zero.
            var centroidA = a.LS / a.N;
            var centroidB = b.LS / b.N;
            return (centroidA - centroidB).L2Norm();
        }

        private CFEntry MergeEntries(CFEntry a, CFEntry b)
        {
            // The fields add up, so merging (1, 2) with (3, 4) gives N = 2, LS = (4, 6), SS = (10,
            // 20) and centroid (2, 3).
            var newN = a.N + b.N;
            var newLS = a.LS + b.LS;
            var newSS = a.SS + b.SS;
            return new CFEntry(newN, newLS, newSS);
        }

        public class CFEntry
        {
            public int N { get; set; }
            public Vector<double> LS { get; set; }
            public Vector<double> SS { get; set; }

            public CFEntry(int n, Vector<double> ls, Vector<double> ss)
            {
                N = n;
                LS = ls;
                SS = ss;
            }
        }

        public class CFNode
        {
            public List<CFEntry> Entries { get; set; }
            public int MaxEntries { get; set; }

            public CFNode(int maxEntries)
            {
                this.Entries = new List<CFEntry>(maxEntries);
                this.MaxEntries = maxEntries;
            }
        }
    }
}
