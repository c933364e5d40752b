using Jallavia.Breeze.Api.Frames;

namespace Jallavia.Breeze.Api.Util.Type;

/// <summary>
/// The highest value a camera's pixels can reach; values are shown and checked for saturation
/// relative to it.
/// </summary>
public class MaxSignal
{
    public enum MaxSignalRounding
    {
        /// <summary>The largest value itself.</summary>
        None,
        /// <summary>The next float above the largest value, so every value stays below it.</summary>
        CeilingUlp
    }

    public MaxSignal(float value)
    {
        Value = value;
    }

    public float Value { get; }

    public float MaxPixelValue => Value;

    /// <summary>
    /// The factor that scales a value to a fraction of the max signal.
    /// </summary>
    public float Inverted() => 1f / Value;

    /// <summary>
    /// A max signal is usable when it is set and positive.
    /// </summary>
    public static bool Valid(MaxSignal? maxSignal) => maxSignal != null && maxSignal.Value > 0;

    /// <summary>
    /// The 16-bit range shifted right by the bit shift: 4 gives 4095.
    /// </summary>
    public static MaxSignal FromBitShift(int bitShift) => new(ushort.MaxValue >> bitShift);

    /// <summary>
    /// The largest value of the RGB bands over all frames.
    /// </summary>
    public static MaxSignal FromMaxValue<T>(List<T> frames, RgbBands rgbBands, MaxSignalRounding rounding = MaxSignalRounding.None) where T : Frame
    {
        float max = float.MinValue;
        foreach (T frame in frames)
        {
            foreach (int band in rgbBands.Array())
            {
                for (int p = 0; p < frame.Columns.Value; p++)
                {
                    max = Math.Max(max, frame[band, p]);
                }
            }
        }

        return new MaxSignal(rounding == MaxSignalRounding.CeilingUlp ? MathF.BitIncrement(max) : max);
    }
}
