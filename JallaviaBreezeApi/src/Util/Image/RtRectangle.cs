using SkiaSharp;

namespace Jallavia.Breeze.Api.Util.Image
{
    /// <summary>
    /// Pixel rectangle: X along the line, Y the first line.
    /// </summary>
    public readonly record struct RtRectangle(int X, int Y, int Width, int Height)
    {
        public SKRect SkRect => new(X, Y, X + Width, Y + Height);
    }
}
