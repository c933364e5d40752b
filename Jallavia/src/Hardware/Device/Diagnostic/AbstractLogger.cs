/*
 * Gives the diagnostic loggers shared helpers that turn tick counts and per-frame totals into
 * truncated millisecond, second and average figures for their printed summaries. Each subclass
 * also gets its own frame-rate counter and a print interval of five seconds.
 */
using System;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Hardware.Device.Diagnostic
{
    public abstract class AbstractLogger
    {
        public static double ToMs(double ticks)
        {
            // Truncates to three decimals rather than rounding: 12,345 ticks is 1.2345 ms and
            // yields 1.234.
            return Math.Truncate(ticks / TimeSpan.TicksPerMillisecond * 1000) / 1000;
        }

        public static double ToSec(double ticks)
        {
            // Keeps two decimals by truncation, so 12,345,678 ticks (1.2345678 s) yields 1.23.
            var sec = ticks / TimeSpan.TicksPerSecond;
            return Math.Truncate(sec * 100) / 100;
        }

        public static double Rate(int value, float frameCount)
        {
            // The negated test returns 0 for a NaN frame count as well as for zero or negative
            // ones.
            if (!(frameCount > 0))
            {
                return 0;
            }

            return Math.Truncate(value / frameCount * 100) / 100;
        }

        public static double RateMs(double ticks, float frameCount)
        {
            if (!(frameCount > 0))
            {
                return 0;
            }

            // Average ticks per frame in milliseconds, truncated to two decimals: 50,000 ticks
            // over 4 frames is 12,500 ticks, which yields 1.25.
            return Math.Truncate((ticks / frameCount) * 100 / TimeSpan.TicksPerMillisecond) / 100;
        }

        protected readonly long PrintIntervalMs = Time.FiveSeconds.Ms;
        protected readonly MeasuredFps Fps = new MeasuredFps();
    }
}
