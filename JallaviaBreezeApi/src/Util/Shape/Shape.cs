using SkiaSharp;

namespace Jallavia.Breeze.Api.Util.Shape
{
    /// <summary>
    /// A figure in pixel coordinates that can be filled onto a canvas.
    /// </summary>
    public abstract class Shape
    {
        public abstract SKRect Bounds { get; }

        public abstract void Draw(SKPaint paint, SKCanvas canvas);
    }
}
