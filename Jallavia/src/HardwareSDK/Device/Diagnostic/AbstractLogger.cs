/*
 * Base for the frame loggers: it supplies a five-second print interval, a shared frame-rate
 * counter, and helpers that turn 100 ns tick sums and per-frame totals into truncated figures for
 * console output.
 */
using System;
using Jallavia.HardwareSDK.Device.Util;

namespace Jallavia.HardwareSDK.Device.Diagnostic;

public abstract class AbstractLogger
{
    protected readonly long PrintIntervalMs = Time.FiveSeconds.Ms;

    protected readonly MeasuredFps Fps = new();

    public static double ToMs(double ticks)
    {
        // Truncates rather than rounds, to three decimals: 12,345,678 ticks gives 1234.567 ms.
        return Math.Truncate(ticks / 10_000.0 * 1_000.0) / 1_000.0;
    }

    public static double ToSec(double ticks)
    {
        return Math.Truncate(ticks / 10_000_000.0 * 100.0) / 100.0;
    }

    public static double Rate(int value, float frameCount)
    {
        // Zero frames yields 0 instead of dividing by zero; otherwise the result has two decimals,
        // so 7 over 3 frames gives 2.33.
        return frameCount > 0 ? Math.Truncate(value / frameCount * 100.0f) / 100.0 : 0;
    }

    public static double RateMs(double ticks, float frameCount)
    {
        // Averages the ticks per frame and then converts to ms: 250,000 ticks over 10 frames gives
        // 2.5 ms.
        return frameCount > 0 ? Math.Truncate(ticks / frameCount * 100.0 / 10_000.0) / 100.0 : 0;
    }
}
