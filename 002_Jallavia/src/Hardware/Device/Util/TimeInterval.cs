using System.Diagnostics;

namespace Jallavia.Hardware.Device.Util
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
        
        /// <summary>
        /// True only once more than the interval has passed since construction or the last true;
        /// the restart drops any overshoot.
        /// </summary>
        public bool IsNextInterval()
        {
            if (stopwatch.ElapsedMilliseconds > _intervalMs)
            {
                stopwatch.Restart();
                return true;
            }

            return false;
        }
    }
}
