using System;
using System.Collections.Concurrent;
using System.Linq;
using NLog;

namespace Jallavia.Breeze.Api.ErrorHandling
{
    public static class DebouncedLoggerExtension
    {
        /// <summary>
        /// A message is logged at most once per interval for each logger, level and key; repeats
        /// within the interval are dropped.
        /// </summary>
        public static readonly TimeSpan DebounceInterval = TimeSpan.FromSeconds(5);

        private const int MaxKeys = 1000;
        private static readonly ConcurrentDictionary<string, long> LastLogged = new();

        public static void TraceDebounced(this Logger logger, string message, string? key = null) =>
            LogDebounced(logger, LogLevel.Trace, message, key);

        public static void DebugDebounced(this Logger logger, string message, string? key = null) =>
            LogDebounced(logger, LogLevel.Debug, message, key);

        public static void WarnDebounced(this Logger logger, string message, string? key = null) =>
            LogDebounced(logger, LogLevel.Warn, message, key);

        /// <summary>
        /// One line for all inner exceptions, grouped by type and message with the most frequent
        /// first; only the most frequent one is logged with its stack.
        /// </summary>
        public static void ErrorAggregateSummary(this Logger logger, AggregateException exception)
        {
            var inners = exception.Flatten().InnerExceptions;
            var groups = inners.GroupBy(e => (Type: e.GetType().FullName, e.Message)).OrderByDescending(g => g.Count()).ToList();
            var summary = $"Aggregate({inners.Count} inners, {groups.Count} distinct)" +
                          string.Concat(groups.Select(g => $" | [{g.Count()}x] {g.Key.Type}: {g.Key.Message}"));
            logger.Error(groups.FirstOrDefault()?.First() ?? exception, summary);
        }

        private static void LogDebounced(Logger logger, LogLevel level, string message, string? key)
        {
            if (!logger.IsEnabled(level))
            {
                return;
            }

            var now = Environment.TickCount64;
            var interval = (long)DebounceInterval.TotalMilliseconds;
            var fullKey = $"{logger.Name}|{level}|{key ?? message}";
            var claimed = LastLogged.TryGetValue(fullKey, out var last)
                ? now - last >= interval && LastLogged.TryUpdate(fullKey, now, last)
                : LastLogged.TryAdd(fullKey, now);
            if (!claimed)
            {
                return;
            }

            // Keys are often built from request texts, so expired ones are dropped to bound memory.
            if (LastLogged.Count > MaxKeys)
            {
                foreach (var entry in LastLogged.Where(e => now - e.Value >= interval))
                {
                    LastLogged.TryRemove(entry);
                }
            }

            logger.Log(level, message);
        }
    }
}
