using System.Drawing;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;

/// <summary>
/// Keeps the part of the base area whose pixels lie between two percentages along its main axis,
/// 0 at the axis start and 100 at its end.
/// </summary>
public class AxisPercentageSegmentation : AbstractSegmentation
{
    private readonly NumberParameter _fromParameter;
    private readonly NumberParameter _toParameter;

    public AxisPercentageSegmentation(AbstractSegmentationInfo info) : base(info)
    {
        AddParameter(_fromParameter = new NumberParameter("from", 0));
        AddParameter(_toParameter = new NumberParameter("to", 100));
        AddOutput("value");
    }

    public override SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, string segmentationId)
    {
        var bbox = baseArea.BoundingBox;
        var pixelPresence = new bool[bbox.Width, bbox.Height];
        baseArea.ForEveryPixel((x, y) => pixelPresence[x - bbox.X, y - bbox.Y] = true);
        var axis = CalculateAxisPercentages(pixelPresence, bbox.Width, bbox.Height);
        double from = _fromParameter.GetValue(), to = _toParameter.GetValue();
        return SingleObjectOf(baseArea, (x, y) =>
        {
            var percentage = CalculatePositionPercentage(new Point(x - bbox.X, y - bbox.Y), axis.StartPoint, axis.EndPoint, axis.Rad);
            return percentage >= from && percentage <= to;
        });
    }

    /// <summary>
    /// The mean position of the set pixels; (0, 0) when none is set.
    /// </summary>
    public static PointF CalculateMassCenter(bool[,] pixelPresence, int width, int height)
    {
        double sumX = 0, sumY = 0;
        var count = 0;
        for (var x = 0; x < width; x++)
        {
            for (var y = 0; y < height; y++)
            {
                if (!pixelPresence[x, y]) continue;
                sumX += x;
                sumY += y;
                count++;
            }
        }
        return count == 0 ? PointF.Empty : new PointF((float)(sumX / count), (float)(sumY / count));
    }

    /// <summary>
    /// The main axis runs through the mass center along the direction of largest spread of the
    /// pixels; it starts and ends at the pixels that lie farthest back and forward along it.
    /// </summary>
    public static AxisPercentages CalculateAxisPercentages(bool[,] pixelPresence, int width, int height)
    {
        var center = CalculateMassCenter(pixelPresence, width, height);
        double xx = 0, yy = 0, xy = 0;
        for (var x = 0; x < width; x++)
        {
            for (var y = 0; y < height; y++)
            {
                if (!pixelPresence[x, y]) continue;
                double dx = x - center.X, dy = y - center.Y;
                xx += dx * dx;
                yy += dy * dy;
                xy += dx * dy;
            }
        }
        var rad = 0.5 * Math.Atan2(2 * xy, xx - yy);
        double cos = Math.Cos(rad), sin = Math.Sin(rad);
        double min = double.MaxValue, max = double.MinValue;
        Point start = default, end = default;
        for (var x = 0; x < width; x++)
        {
            for (var y = 0; y < height; y++)
            {
                if (!pixelPresence[x, y]) continue;
                var t = (x - center.X) * cos + (y - center.Y) * sin;
                if (t < min) { min = t; start = new Point(x, y); }
                if (t > max) { max = t; end = new Point(x, y); }
            }
        }
        return new AxisPercentages(start, end, rad);
    }

    /// <summary>
    /// Where the point's projection on the axis lies between start (0) and end (100); points
    /// beyond the ends give values outside 0..100. A zero-length axis gives 0.
    /// </summary>
    public static double CalculatePositionPercentage(Point point, Point startPoint, Point endPoint, double rad)
    {
        double cos = Math.Cos(rad), sin = Math.Sin(rad);
        var length = (endPoint.X - startPoint.X) * cos + (endPoint.Y - startPoint.Y) * sin;
        if (length == 0) return 0;
        return ((point.X - startPoint.X) * cos + (point.Y - startPoint.Y) * sin) / length * 100;
    }

    public class AxisPercentageSegmentationInfo : AbstractSegmentationInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new AxisPercentageSegmentation(this);
        public override string Name => "AxisPercentageSegmentation";
    }
}
