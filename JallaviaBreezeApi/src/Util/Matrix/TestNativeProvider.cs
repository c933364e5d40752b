/*
 * Times a linear solve of one random system with the managed provider and then with native MKL,
 * and prints both times in milliseconds to the console.
 */
using System;
using MathNet.Numerics;
using MathNet.Numerics.LinearAlgebra;

namespace Jallavia.Breeze.Api.Util.Matrix
{
    public static class TestNativeProvider
    {
        public static void TestMKL(Int32 dims = 1000)
        {
            // Set first so that the managed run uses a single thread.
            Control.UseSingleThread();
            Control.UseManaged();

            // With the default dims of 1000 this builds a 1000 by 1000 matrix and a vector of
            // length 1000.
            Matrix<Double> A = Matrix<Double>.Build.Random(dims, dims);
            Vector<Double> b = Vector<Double>.Build.Random(dims);

            var sw = System.Diagnostics.Stopwatch.StartNew();
            A.Solve(b);
            sw.Stop();

            System.Console.WriteLine("Managed: " + sw.Elapsed.TotalMilliseconds + "ms");

            // The same A and b are solved again after the switch, so both times are for the same
            // system.
            Control.UseNativeMKL();
            sw.Restart();

            A.Solve(b);
            sw.Stop();

            System.Console.WriteLine("MKL: " + sw.Elapsed.TotalMilliseconds + "ms");
        }
    }
}
