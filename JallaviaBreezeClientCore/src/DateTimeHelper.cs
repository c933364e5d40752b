using System;

namespace Jallavia.Breeze.Client.Core
{
    public static class DateTimeHelper
    {
        /// <summary>
        /// Converts a std_msgs/Time to a local DateTimeOffset
        /// </summary>
        /// <param name="rosTime">Seconds in the upper 32 bits, nanoseconds in the lower 32 bits</param>
        public static DateTimeOffset FromRosTime(ulong rosTime)
        {
            var sec = (uint)((rosTime & 0xFFFFFFFF00000000ul) >> 32);
            var nsec = (uint)(rosTime & 0x00000000FFFFFFFFul);
            // One tick is 100 ns, so seconds times 10,000,000 and rounded nsec/100 give ticks. For
            // example, nsec 150 becomes 2 ticks. Multiplying uint by int literals is done in long,
            // so it cannot overflow.
            return new DateTimeOffset(Jan1St1970Utc.Ticks + sec * 10 * 1000 * 1000 + (uint)Math.Round(nsec / 100.0), TimeSpan.Zero).ToLocalTime();
        }

        /// <summary>
        /// Milliseconds since 1970-01-01 UTC.
        /// </summary>
        public static long CurrentUnixTimeMillis() => (long)(DateTime.UtcNow - Jan1St1970Utc).TotalMilliseconds;

        private static readonly DateTime Jan1St1970Utc = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }
}
