/*
 * Gives timestamps by adding a Stopwatch's elapsed ticks to a UTC tick count fixed when the lazily
 * created instance starts, so readings advance with stopwatch resolution. ReCreateInstance
 * restarts it, optionally from a given tick count.
 */
using System;
using System.Diagnostics;
using NLog;

namespace Jallavia.Hardware.Device.Diagnostic
{
    /// <summary>
    /// High precision UTC-timestamp via .NET Stopwatch.ElapsedTicks
    /// https://stackoverflow.com/a/9220405
    /// </summary>
    public class PrecisionTime
    {
        private static PrecisionTime? _instance = null;
        private readonly Stopwatch _stopwatch = new Stopwatch();
        private readonly long _startTicks;

        private PrecisionTime(long? startTicks)
        {
            _startTicks = startTicks ?? DateTimeOffset.Now.UtcTicks;
            _stopwatch.Start();
        }

        private static PrecisionTime GetInstance(long? startTime = null)
        {
            return _instance ??= new PrecisionTime(startTime);
        }

        /// <summary>
        /// For example, a start of 1,000,000 ticks and 2 ms elapsed (20,000 ticks) gives 1,020,000.
        /// </summary>
        public static long UtcTicks => GetInstance()._startTicks + GetInstance()._stopwatch.Elapsed.Ticks;

        public static DateTime Timestamp => new DateTime(UtcTicks).ToLocalTime();

        public static void ReCreateInstance(string value = "")
        {
            _instance = null;
            // A non-numeric value makes long.Parse throw after the instance is cleared, so the
            // next read starts from the current time.
            GetInstance(!string.IsNullOrEmpty(value) ? long.Parse(value) : null);
        }
    }
}
