using SkiaSharp;

namespace Jallavia.Breeze.Api.Util.Shape
{
    /// <summary>
    /// Closed polygons, each given as its [x, y] points; overlapping polygons fill by the even-odd
    /// rule, so an inner polygon cuts a hole.
    /// </summary>
    public class Path2D : Shape
    {
        private readonly SKPath _path = new() { FillType = SKPathFillType.EvenOdd };

        public Path2D(int[][][] paths)
        {
            foreach (var polygon in paths)
            {
                _path.AddPoly(polygon.Select(p => new SKPoint(p[0], p[1])).ToArray());
            }
        }

        public override SKRect Bounds => _path.Bounds;

        public override void Draw(SKPaint paint, SKCanvas canvas) => canvas.DrawPath(_path, paint);
    }
}
