/*
 * Reports at most once per interval whether a new interval has begun, measured from the last time
 * it answered true; optionally the first check answers true at once.
 */
using System.Diagnostics;

namespace Jallavia.Hardware.Device.Util
{
    public class TimeInterval 
    {
        private readonly long _intervalMs;
        private readonly Stopwatch stopwatch;
        private bool _firstIsNext;

        /// <summary>
        /// The stopwatch starts here, so without firstIsNext the first true comes only after the
        /// interval passes.
        /// </summary>
        public TimeInterval(Time interval)
        {
            _intervalMs = interval.Ms;
            stopwatch = Stopwatch.StartNew();
        }

        /// <summary>
        /// With firstIsNext the first call is true at once, then once per interval.
        /// </summary>
        public TimeInterval(Time interval, bool firstIsNext) : this(interval)
        {
            _firstIsNext = firstIsNext;
        }
        
        public bool IsNextInterval()
        {
            // Elapsed time must exceed the interval, and the restart means each interval is
            // counted from the last true result rather than on a fixed grid.
            if (_firstIsNext || stopwatch.ElapsedMilliseconds > _intervalMs)
            {
                _firstIsNext = false;
                stopwatch.Restart();
                return true;
            }

            return false;
        }
    }
}
