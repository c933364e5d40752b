using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Numerics.LinearAlgebra.Factorization;

namespace Jallavia.Breeze.Api.Util.Arc
{
    public class Polyfit
    {
        public class PolyfitManager
        {
            public double[] Perform(double[] x, double[] y, int degree)
            {
                // Positions are keyed by their first three values, so x needs three or more
                // entries; a cached fit is reused only when its degree and positions match.
                double xs = x[0] + 1000 * x[1] + 1000 * 1000 * x[2];
                polyfits.TryGetValue(xs, out Polyfit p);
                if (p != null && (p.fitDegree != degree || !p.fitX.SequenceEqual(x)))
                    return Polyfit.Perform(x, y, degree);
                // Concurrent callers may each build a fit; TryAdd keeps one, and each uses its
                // own.
                if (p == null)
                    polyfits.TryAdd(xs, p = new Polyfit(x, degree));
                return p.Perform(y);
            }
            private readonly ConcurrentDictionary<double, Polyfit> polyfits = new();
        }
        private readonly MathNet.Numerics.LinearAlgebra.Matrix<double> rInv;
        private readonly MathNet.Numerics.LinearAlgebra.Matrix<double> q;
        private readonly double[] fitX;
        private readonly int fitDegree;

        public Polyfit(double[] x, int degree)
        {
            fitX = (double[])x.Clone();
            fitDegree = degree;
            // Also see - https://stackoverflow.com/questions/31833539/qr-decomposition-for-polynomial-regression
            var vandermonde = new DenseMatrix(x.Length, degree + 1);

            for (int i = 0; i < vandermonde.RowCount; i++)
            {
                for (int j = 0; j <= degree; j++)
                {
                    // Column j holds x^j, so results run from the constant term upward.
                    vandermonde[i, j] = Math.Pow(x[i], j);
                }
            }

            var decomposition = vandermonde.QR(QRMethod.Thin);

            var r = decomposition.R;
            // Find the inverse of the square upper triangular part of R
            // <x x x x>
            // <0 x x x>
            // <0 0 x x>
            // <0 0 0 x>
            var rPrime = r.SubMatrix(0, degree + 1, 0, degree + 1);
            // Needs at least degree + 1 distinct x values for R to be invertible.
            rInv = rPrime.Inverse();
            // Since V = QR, V times R inverse recovers the thin Q, e.g. 5x3 for five samples at
            // degree 2.
            q = vandermonde.Multiply(rInv);
        }

        public double[] Perform(double[] y)
        {
            // (Vandermonde * R+) * y -> Result
            var ym = new DenseVector(y).ToColumnMatrix();
            var temp = q.TransposeThisAndMultiply(ym);
            var result = rInv.Multiply(temp);
            var resultVector = result.Column(0);
            int n = 0;
            var res = new double[resultVector.Count];
            foreach (var e in resultVector)
            {
                res[n] = e;
                n++;
            };
            return res;
        }

        public static double[] Perform(double[] x, double[] y, int degree)
        {
            var p = new Polyfit(x, degree);
            return p.Perform(y);
        }
    }
}
