/*
 * Provides two blocking waits on the calling thread: one spins on a stopwatch for a set duration,
 * and the other polls a predicate until it holds or a timeout throws.
 */
using System;
using System.Diagnostics;

namespace Sony
{
    public static class Waiting
    {
        public static void WaitPrecisely(TimeSpan duration)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            // Empty busy loop with no sleep, so the core stays busy for the whole duration.
            while (stopwatch.Elapsed <= duration) { }
        }

        public static void WaitRoughlyUntil<T>(Predicate<T> IsReady, T obj, TimeSpan timeout, string purposeDiagnostic)
        {
            var stopwatch = new Stopwatch();
            stopwatch.Start();
            while (!IsReady(obj))
            {
                // The predicate runs before this check, so a ready object returns even after the
                // timeout.
                if (stopwatch.Elapsed > timeout)
                {
                    throw new TimeoutException($"Timeout waiting for {purposeDiagnostic}");
                }
                System.Threading.Thread.Sleep(1);
            }
        }
    }
}
