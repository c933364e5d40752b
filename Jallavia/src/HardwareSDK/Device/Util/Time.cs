/*
 * Represents an immutable duration stored as whole milliseconds. Nested subclasses build it from
 * seconds, minutes, hours or days, and each renders its own unit in ToString. Because the
 * constructor is private, only these nested types can derive from it. Shared instances cover
 * common spans, including None as zero and Forever as long.MaxValue. Arithmetic helpers always
 * return a MilliSeconds, whatever the operand types. Compact renders at most two units for
 * display.
 */
using System;

namespace Jallavia.HardwareSDK.Device.Util
{
    public abstract class Time
    {
        public static readonly Seconds Second = new(1);
        public static readonly Seconds FiveSeconds = new(5);
        public static readonly Seconds TenSeconds = new(10);

        public static readonly MilliSeconds None = new(0);
        /// <summary>
        /// Forever uses long.MaxValue. The TimeSpan property turns it into TimeSpan.MaxValue.
        /// </summary>
        public static readonly MilliSeconds Forever = new(long.MaxValue);

        private Time(long ms)
        {
            Ms = ms;
        }

        public long Ms { get; }

        public long Sec => Ms / 1000;

        /// <summary>
        /// Multiplies by 10,000 ticks per millisecond: 5 s gives 50,000,000 ticks.
        /// </summary>
        public long Ticks => Ms * 10000;

        public float ToFps()
        {
            // Clamps the divisor to at least 1 ms, so None gives 1000 fps and 40 ms gives 25 fps.
            return 1000.0f / Math.Max(Ms, 1);
        }

        /// <summary>
        /// Values beyond what TimeSpan can hold in milliseconds map to TimeSpan.MaxValue instead of
        /// being converted.
        /// </summary>
        public TimeSpan TimeSpan => Ms > TimeSpan.MaxValue.Ticks / TimeSpan.TicksPerMillisecond
            ? TimeSpan.MaxValue
            : TimeSpan.FromMilliseconds(Ms);

        public override bool Equals(object obj)
        {
            // A null argument compares against a null Ms and gives false. An object that is not a
            // Time makes the cast throw InvalidCastException.
            return Ms == ((Time)obj)?.Ms;
        }

        public override int GetHashCode()
        {
            return Ms.GetHashCode();
        }

        /// <summary>
        /// Picks the largest fitting unit and at most one smaller one. For example, 3,500 ms gives
        /// "3s:500ms", 7,500 ms gives "7s", 90,000 ms gives "1m:30s", and 25 hours gives "1d:1h".
        /// </summary>
        public string Compact()
        {
            if (Ms < 1000)
            {
                return $"{Ms}ms";
            }
            int s = (int)(Ms / 1000);
            if (s < 60)
            {
                // Milliseconds are shown only under five seconds; from five seconds up, the
                // remainder is dropped.
                if (s < 5)
                {
                    int ms = (int)(Ms % 1000);
                    if (ms > 0)
                    {
                        return $"{s}s:{ms}ms";
                    }
                }
                return s + "s";
            }
            int min = s / 60;
            if (min < 60)
            {
                s %= 60;
                if (s > 0)
                    return $"{min}m:{s}s";
                return min + "m";
            }
            int hour = min / 60;
            if (hour < 24)
            {
                min %= 60;
                if (min > 0)
                    return $"{hour}h:{min}m";
                return hour + "h";
            }
            int day = hour / 24;
            hour %= 24;
            if (hour > 0)
                return $"{day}d:{hour}h";
            return day + "d";
        }

        public Time Add(Time time)
        {
            // Returns a MilliSeconds even when both operands are Seconds.
            return new MilliSeconds(time.Ms + Ms);
        }

        public Time Multiplied(int factor)
        {
            return new MilliSeconds(factor * Ms);
        }

        public static Time Max(Time time1, Time time2)
        {
            return new MilliSeconds(Math.Max(time1.Ms, time2.Ms));
        }

        public class MilliSeconds : Time
        {
            public MilliSeconds(long ms) : base(ms) { }
            public override string ToString()
            {
                return $"{Ms:D} ms";
            }
        }

        public class Seconds : Time
        {
            internal static readonly long MsInSecond = 1000L;
            /// <summary>
            /// Only whole seconds can be expressed, because the argument is a long.
            /// </summary>
            public Seconds(long seconds) : base(seconds * MsInSecond) { }
            public override string ToString()
            {
                // Ms / MsInSecond is an integer division done before formatting, so the two
                // decimals are always zero.
                return $"{Ms / MsInSecond:F2} s";
            }
        }

        public class Minutes : Time
        {
            internal static readonly long MsInMinute = 60L * Seconds.MsInSecond;

            public Minutes(long minutes) : base(minutes * MsInMinute) { }

            public override string ToString()
            {
                return $"{Ms / MsInMinute:F2} min";
            }
        }

        public class Hours : Time
        {
            internal static readonly long MsInHour = 60L * Minutes.MsInMinute;
            /// <summary>
            /// A fractional argument is allowed: 1.5 gives 5,400,000 ms, and the cast truncates any
            /// sub-millisecond part.
            /// </summary>
            public Hours(double hours) : base((long)(hours * MsInHour)) { }

            public override string ToString()
            {
                return $"{Ms / MsInHour:F2} hour";
            }
        }

        public class Days : Time
        {
            internal static readonly long MsInDays = 24L * Hours.MsInHour;
            /// <summary>
            /// The argument is multiplied by milliseconds per day, so 0.5 gives 43,200,000 ms.
            /// </summary>
            public Days(double hours) : base((long)(hours * MsInDays)) { }

            public override string ToString()
            {
                return $"{Ms / MsInDays:F2} days";
            }
        }
    }
}
