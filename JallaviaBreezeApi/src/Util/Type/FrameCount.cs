using System.Globalization;
using Jallavia.Hardware.Device;

namespace Jallavia.Breeze.Api.Util.Type;

/// <summary>
/// Number of frames (lines) of a measurement. A count of -1 means capturing without end.
/// </summary>
public record FrameCount(int Value)
{
    public const int Endless = -1;

    /// <summary>
    /// One count per camera as a semicolon-separated list, e.g. "100;200"; a missing or empty list
    /// gives the endless count.
    /// </summary>
    public static int[] Parse(string? frameCounts)
    {
        if (string.IsNullOrWhiteSpace(frameCounts))
        {
            return [Endless];
        }

        return frameCounts.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(count => int.Parse(count, CultureInfo.InvariantCulture)).ToArray();
    }

    /// <summary>
    /// Reads "FrameCounts" (one count per camera), or else the single "FrameCount".
    /// </summary>
    public static int[] Parse(CommandArgs arguments)
    {
        return Parse(arguments.GetValueOrNull("FrameCounts") ?? arguments.GetValueOrNull("FrameCount"));
    }
}
