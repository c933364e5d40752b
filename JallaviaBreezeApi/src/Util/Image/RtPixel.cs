namespace Jallavia.Breeze.Api.Util.Image
{
    /// <summary>
    /// A pixel of an image: X along the line, Y the line.
    /// </summary>
    public readonly record struct RtPixel(int X, int Y);
}
