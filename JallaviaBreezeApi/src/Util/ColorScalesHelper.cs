using Jallavia.Breeze.Api.Entry.Workflows;

namespace Jallavia.Breeze.Api.Util;

/// <summary>
/// Colour scales as lookup tables of 256 RGB colours, from the lowest value to the highest.
/// </summary>
public class ColorScalesHelper
{
    private static readonly ColorScalesHelper Helper = new();

    public static ColorScalesHelper Instance() => Helper;

    /// <summary>
    /// Jet (blue, cyan, yellow, red), the workflows' default scale and the only one here, so every
    /// scale name draws as Jet; Reverse runs it from red to blue.
    /// </summary>
    public byte[][] CreateColorIndex(RtWorkflow.ColorScaleSettings colorScale)
    {
        var colors = Enumerable.Range(0, 256).Select(i =>
        {
            var v = i / 255f;
            return new[] { Channel(v - 0.75f), Channel(v - 0.5f), Channel(v - 0.25f) };
        }).ToArray();
        return colorScale.Reverse ? colors.Reverse().ToArray() : colors;
    }

    /// <summary>
    /// A channel of Jet: full within a quarter of its centre, falling off linearly to zero at
    /// three eighths.
    /// </summary>
    private static byte Channel(float distance) =>
        (byte)(255 * Math.Clamp(1.5f - 4 * Math.Abs(distance), 0, 1));
}
