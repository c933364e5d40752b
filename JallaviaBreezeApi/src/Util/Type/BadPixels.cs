using static Jallavia.Hardware.Device.Devices.Cameras.ZalneTiaHelper;

namespace Jallavia.Breeze.Api.Util.Type;

/// <summary>
/// The bad pixels of a camera frame.
/// </summary>
public class BadPixels : List<BadPixel>
{
    private readonly bool _oneBased;

    /// <param name="oneBased">Whether pixel indices count from 1, as in ZalneTia headers.</param>
    public BadPixels(List<BadPixel> badPixels, bool oneBased) : base(badPixels)
    {
        _oneBased = oneBased;
    }

    /// <summary>
    /// Each pixel as a frame index row by row: with width 1000 and one-based indices, X 0 Y 1 gives
    /// 1001.
    /// </summary>
    public int[] ToBadPixelArray(int width) => this.Select(bp => bp.Y * width + bp.X + (_oneBased ? 1 : 0)).ToArray();
}
