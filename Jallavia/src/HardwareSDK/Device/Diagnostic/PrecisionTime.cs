/*
 * Provides a process-wide clock in UTC ticks. A lazily created single instance holds a start tick
 * value, taken from the current time or from a parsed string. It adds the elapsed time of a
 * stopwatch started in the same constructor, so readings advance with the stopwatch rather than by
 * re-reading the system clock.
 */
using System;
using System.Diagnostics;

namespace Jallavia.HardwareSDK.Device.Diagnostic
{
    public class PrecisionTime
    {
        private static PrecisionTime _instance;

        private readonly Stopwatch _stopwatch = new();
        private readonly long _startTicks;

        private PrecisionTime(long? startTicks)
        {
            _startTicks = startTicks ?? DateTimeOffset.Now.UtcTicks;
            _stopwatch.Start();
        }

        private static PrecisionTime GetInstance(long? startTime = null)
        {
            return _instance ?? (_instance = new PrecisionTime(startTime));
        }

        public static long UtcTicks
        {
            get
            {
                // Sum of the stored start ticks and the stopwatch's elapsed ticks. Both use 100 ns
                // units, so they add directly.
                return GetInstance()._startTicks + GetInstance()._stopwatch.Elapsed.Ticks;
            }
        }

        /// <summary>
        /// A DateTime built from raw ticks has an unspecified kind, which ToLocalTime treats as
        /// UTC.
        /// </summary>
        public static DateTime Timestamp => new DateTime(UtcTicks).ToLocalTime();

        public static void ReCreateInstance(string value = "")
        {
            _instance = null;
            // An empty or null value starts from the current time; any other text must parse as a
            // tick count, or long.Parse throws.
            GetInstance(string.IsNullOrEmpty(value) ? null : long.Parse(value));
        }
    }
}
