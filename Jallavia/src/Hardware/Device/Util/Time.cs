/*
 * Represents a duration held as whole milliseconds, with subclasses that build it from seconds,
 * minutes, hours or days and print it in that unit. It converts to other units, ticks, a TimeSpan
 * or a rate, and Compact prints the largest fitting unit with one smaller remainder. Equality and
 * hashing depend only on the milliseconds, so equal durations built in different units compare
 * equal.
 */
using System;

namespace Jallavia.Hardware.Device.Util;

public abstract class Time
{
    public readonly long Ms;

    protected Time(long ms)
    {
        Ms = ms;
    }

    public float Sec => Ms / 1000f;

    public float ToMinutes()
    {
        return Sec / 60;
    }

    public float ToHours()
    {
        return ToMinutes() / 60;
    }

    public float ToDays()
    {
        return ToHours() / 24;
    }
    
    /// <summary>
    /// 10,000 ticks per millisecond, the 100-nanosecond tick of TimeSpan.
    /// </summary>
    public long Ticks => Ms * 10000;
    
    /// <summary>
    /// The number of such intervals per second; the Math.Max keeps a zero duration from dividing by
    /// zero, so it gives 1000.
    /// </summary>
    public float ToFps()
    {
        return 1000f / Math.Max(Ms, 1);
    }

    public TimeSpan TimeSpan => TimeSpan.FromMilliseconds(Ms);

    public bool IsZero()
    {
        return Ms == 0;
    }

    /// <summary>
    /// Examples: 1,500 ms gives 1s:500ms, 7,000 ms gives 7s, 90,000 ms gives 1m:30s, 3,600,000 ms
    /// gives 1h, and 2 days and 3 hours gives 2d:3h.
    /// </summary>
    public string Compact()
    {
        // Pick the largest unit that makes sense :)

        if (Ms < 1000)
        {
            return $"{Ms}ms";
        }

        if (Sec < 60)
        {
            // Milliseconds are shown only below five seconds; 7,250 ms prints as 7s.
            if (Sec < 5)
            {
                var remainderMs = (int)(Ms % 1000);
                if (remainderMs > 0)
                {
                    return $"{(int)Sec}s:{remainderMs:D3}ms";    
                }
            }
            
            return $"{(int)Sec}s";
        }

        if (ToMinutes() < 60)
        {
            // A zero remainder drops the seconds part, so 120,000 ms prints 2m.
            var remainderSec = (int)(Sec % 60);
            if (remainderSec > 0)
            {
                return $"{(int) ToMinutes()}m:{remainderSec:D2}s";
            }
            
            return $"{(int) ToMinutes()}m";
        }

        if (ToHours() < 24)
        {
            var remainderMinutes = (int)(ToMinutes() % 60);
            if (remainderMinutes > 0)
            {
                return $"{(int) ToHours()}h:{remainderMinutes:D2}m";
            }
            return $"{(int) ToHours()}h";
        }

        var days = (int) ToDays();
        // Day output has no zero padding on the hours, unlike the minute and second remainders
        // above.
        var remainderHours = (int)(ToHours() % 24);
        if (remainderHours > 0)
        {
            return $"{days}d:{remainderHours}h";
        }

        return $"{days}d";
    }

    public Time Add(Time time)
    {
        return new MilliSeconds(time.Ms + Ms);
    }

    public Time Multiplied(double factor)
    {
        // The product is truncated toward zero by the cast, e.g. 1,000 ms times 1.5 gives 1,500
        // and 3 ms times 0.5 gives 1.
        return new MilliSeconds((long)(factor * Ms));
    }

    public class MilliSeconds : Time
    {
        public MilliSeconds(long ms) : base(ms)
        {
        }
        
        public override string ToString()
        {
            return "$1";
        }
    }
    
    public class Seconds : Time
    {
        public const double MsInSecond = 1000;

        /// <summary>
        /// The cast truncates fractional milliseconds, so 0.0015 seconds becomes 1 ms.
        /// </summary>
        public Seconds(double seconds) : base((long)(seconds * MsInSecond))
        {
        }
        
        public override string ToString()
        {
            return $"{Ms / MsInSecond:F2} s";
        }
    }
    
    public class Minutes : Time
    {
        public const double MsInMinute = 60 * 1000;

        public Minutes(double minutes) : base((long)(minutes * MsInMinute))
        {
        }
        
        public override string ToString()
        {
            return $"{Ms / MsInMinute:F2} min";
        }
    }
    
    public class Hours : Time
    {
        public const double MsInHour = 60 * 60 * 1000;

        public Hours(double hours) : base((long)(hours * MsInHour))
        {
        }
        
        public override string ToString()
        {
            return $"{Ms / MsInHour:F2} hours";
        }
    }
    
    public class Days : Time
    {
        public const double MsInDays = 24 * 60 * 60 * 1000;

        public Days(double days) : base((long)(days * MsInDays))
        {
        }
        
        public override string ToString()
        {
            return $"{Ms / MsInDays:F2} days";
        }
    }
    
    public static readonly Seconds Second = new(1);
    public static readonly Seconds FiveSeconds = new(5);
    public static readonly Seconds TenSeconds = new(10);
    public static readonly Seconds FifteenSeconds = new(15);
    public static readonly Seconds ThirtySeconds = new(30);
    public static Time None = new MilliSeconds(0);
    /// <summary>
    /// int.MaxValue milliseconds, roughly 24.8 days.
    /// </summary>
    public static Time Forever = new MilliSeconds(int.MaxValue);
    
    public override bool Equals(object? obj)
    {
        // Compares milliseconds only, so Seconds(1) equals MilliSeconds(1000).
        return obj is Time other ? Ms == other.Ms : base.Equals(obj);
    }

    public static Time Max(Time time1, Time time2)
    {
        return new MilliSeconds(Math.Max(time1.Ms, time2.Ms));
    }

    public override int GetHashCode()
    {
        return Ms.GetHashCode();
    }
}
