/*
 * Reports when a fixed interval has elapsed, using a stopwatch that starts at construction. Each
 * positive answer restarts the stopwatch, so it suits periodic checks made from a polling loop.
 */
using System.Diagnostics;

namespace Jallavia.HardwareSDK.Device.Util
{
    public class TimeInterval
    {
        private readonly long _intervalMs;
        private readonly Stopwatch stopwatch;

        public TimeInterval(Time interval)
        {
            _intervalMs = interval.Ms;
            stopwatch = Stopwatch.StartNew();
        }

        public bool IsNextInterval()
        {
            // Strictly greater. With a 1000 ms interval, the first true comes once more than 1000
            // ms have passed since construction or since the last true.
            if (stopwatch.ElapsedMilliseconds > _intervalMs)
            {
                stopwatch.Restart();
                return true;
            }
            return false;
        }
    }
}
