using System.Runtime.CompilerServices;

namespace Jallavia.Breeze.Api.Util.Raw;

public class BreezeColor
{
    /// <summary>
    /// Converts a float value in the range [0, 1] to a byte in the range [0, 255],
    /// and ensures it is kept within the [0, 255] bounds.
    /// </summary>
    /// <param name="value">The float value in the range [0, 1].</param>
    /// <returns>The corresponding byte value in the range [0, 255].</returns>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static byte ToRGB(float value)
    {
        // The float is cast to int before clamping, so fractions truncate toward zero; e.g. 0.999
        // gives 254, and values above 1 or below 0 clamp to 255 or 0.
        return (byte)Math.Max(0, Math.Min(255, (int)(value * 255)));
    }
}
