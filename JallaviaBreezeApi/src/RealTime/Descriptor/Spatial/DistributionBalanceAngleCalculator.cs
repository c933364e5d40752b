/*
 * Turns a weighted pixel object into three numbers: how evenly weight is spread over a grid, how
 * close the weighted mass center sits to the geometric center, and the direction of that offset.
 * Subclasses supply the weights, and Calculate calls Prepare before any GetNormalizedValue call,
 * so Prepare must set up every piece of state the lookup reads. The bounding box is cut into rows
 * × columns buckets by SplitLength, each pixel goes into every bucket covering it, and each bucket
 * adds its weighted pixel centers into one shared mass-center array. FormatDirection and
 * ToDirection turn the resulting angle into text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Jallavia.Breeze.Api.Util;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Entry.Samples;

namespace Jallavia.Breeze.Api.RealTime.Descriptor.Spatial;
public abstract class DistributionBalanceAngleCalculator
{

    /// <summary>
    /// Enum-like class whose Directions array holds one label per 45° sector, with index 0 for the
    /// sector around 0°; Compass runs clockwise from north, Degree counterclockwise from east.
    /// </summary>
    public sealed class DegreeType
    {
        public static readonly DegreeType Compass = new DegreeType(InnerEnum.Compass, "N", "NE", "E", "SE",
            "S", "SW", "W", "NW");
        public static readonly DegreeType Degree = new DegreeType(InnerEnum.Degree, "E", "NE", "N", "NW", "W",
            "SW", "S", "SE");

        private static List<DegreeType> valueList = new List<DegreeType> { Compass, Degree };

        internal DegreeType(InnerEnum value, params string[] inDirections)
        {
            Value = value;
            Directions = inDirections;
        }

        public static List<DegreeType> Values => valueList;

        public string[] Directions { get; }

        public override string ToString()
        {
            return Value.ToString();
        }

        public enum InnerEnum
        {
            Compass,
            Degree
        }

        public readonly InnerEnum Value;
    }

    public enum DistType
    {
        MaxDist
    }

    protected internal abstract void Prepare(Sample parentSample, RtFrameStackList frameStackList, ISpatialObject spatialObjec);
    protected internal abstract float GetNormalizedValue(int yi, int xi);

    public virtual float[] Calculate(Sample parentSample, RtFrameStackList frameStackList, ISpatialObject spatialObject, int[] grid, DistType distType)
    {
        var boundingBox = spatialObject.BoundingBox;
        var gridRows = grid[0];
        var gridColumns = grid[1];
        var massCenter = new float[2];
        var totalValue = 0;
        //Find center
        Prepare(parentSample, frameStackList, spatialObject);
        // The center is expressed in bounding-box coordinates, the same frame as the pixel centers
        // GridBucket sums.
        var centerPoint = new RtPixelFloat(spatialObject.CenterPoint.X - boundingBox.X,
            spatialObject.CenterPoint.Y - boundingBox.Y);
        //Find max dist
        float maxDistSquare = 0;

        IList<GridBucket> buckets = CreateGridBuckets(boundingBox, gridRows, gridColumns);
        // Buckets can overlap by a pixel (see SplitLength), so a pixel lying in two buckets counts
        // twice in the mass center and totals.
        spatialObject.ForEveryPixel((x, y) =>
        {
            foreach (var gridBucket in buckets)
            {
                gridBucket.AddPixelIfWithinBounds(x, y);
            }
        });
        foreach (var gridBucket in buckets)
        {
            gridBucket.Calculate(massCenter, centerPoint, boundingBox);
            maxDistSquare = Math.Max(gridBucket.MaxDistSquare, maxDistSquare);
            // Each bucket's total is truncated to an int before summing; with 0/1 weights nothing
            // is lost.
            totalValue += (int)gridBucket.TotalValue;
        }
        // With zero total weight, the mass center stays at the box origin (0, 0).
        if (totalValue > 0)
        {
            massCenter[0] /= totalValue;
            massCenter[1] /= totalValue;
        }

        float maxDistance;
        if (distType.Equals(DistType.MaxDist))
        {
            maxDistance = MathF.Sqrt(maxDistSquare);
        } else
        {
            // Other modes use the radius of a circle whose area equals the object's pixel count.
            maxDistance = MathF.Sqrt(spatialObject.Count / MathF.PI);
        }
        var xdist = massCenter[0] - centerPoint.X;
        var ydist = massCenter[1] - centerPoint.Y;
        // Example: center (5, 5), mass center (8, 5) and maxDistance 6 give dist 3 and balance
        // 0.5; balance 1 means the mass center sits on the center.
        var balance = CalculateBalance(xdist, ydist, maxDistance);
        return new [] { CalculateDistribution(buckets), balance, CalculateAngle(balance, xdist, ydist, DegreeType.Compass) };
    }

    /// <summary>
    /// Divides the mean of the bucket averages by the largest one, counting empty buckets as 0 in
    /// the mean. Example: averages 1, 0.5 and 0 give mean 0.5, max 1 and result 0.5. A non-positive
    /// mean returns 1.
    /// </summary>
    private static float CalculateDistribution(IList<GridBucket> buckets)
    {
        var count = buckets.Count;
        double max = 0;
        double average = 0;
        var first = true;
        foreach (var gridBucket in buckets)
        {
            double value = gridBucket.AverageValue;
            if (first)
            {
                max = value;
                first = false;
            }
            else if (value > max)
            {
                max = value;
            }
            average += value - 0;
        }
        average /= count;
        if (average <= 0)
        {
            return 1;
        }
        return (float)(average / (max - 0));
    }

    private static float CalculateBalance(float xdist, float ydist, float maxDistance)
    {
        var dist = Math.Sqrt(xdist * xdist + ydist * ydist);
        return (float)(1 - dist / maxDistance);
    }
    
    private static float CalculateAngle(float balance, double xdist, double ydist, DegreeType degreeType)
    {
        //If dist < 0.1% return 360degree(2pi)
        if (Math.Abs(balance - 1) < 0.001)
        {
            return 360;
        }
        // y is negated so that an offset upward in the image (smaller y) gives a positive angle;
        // atan2 yields (-180, 180].
        var angle = (float)(Math.Atan2(-ydist, xdist) * 180 / (Math.PI));
        //Compass=>0=North, degree=>0=east
        if (degreeType.Equals(DegreeType.Compass))
        {
            // Compass conversion: an offset directly right gives 0°, then 90 (E); directly above
            // gives 90°, then 0 (N). Values land in [-90, 270) before wrapping to [0, 360).
            angle = (float) (90 - (angle));
        }
        //0-360
        if (angle < 0)
        {
            angle += 360;
        }
        return angle;
    }

    public static string FormatDirection(float balanceAngle)
    {
        StringBuilder sb = new StringBuilder();
        // 360 is the centered marker from CalculateAngle, so it gets no degree prefix and only the
        // label "C" is shown.
        if (balanceAngle < 360)
        {
            sb.Append((int)balanceAngle);
            sb.Append("°");
            sb.Append(" ");
        }
        sb.Append(ToDirection(balanceAngle, DegreeType.Compass));
        return sb.ToString();
    }

    public static string ToDirection(float balanceAngle, DegreeType degreeType)
    {
        if (Math.Abs(balanceAngle - 360) < 0.001)
        {
            return "C";
        }
        var dir = degreeType.Directions;
        var start = 22.5;
        // Index i covers [22.5 + 45(i-1), 67.5 + 45(i-1)), and angles in [337.5, 360) or [0, 22.5)
        // fall through to dir[0]. Example: 100 lies in [67.5, 112.5), so i = 2, which is "E" for
        // Compass.
        for (var i = 1; i < dir.Length; i++)
        {
            if (balanceAngle >= start && balanceAngle < start + 45)
            {
                return dir[i];
            }
            start += 45;
        }
        return dir[0];
    }

    private IList<GridBucket> CreateGridBuckets(RtRectangle boundingBox, int rows, int columns)
    {
        var xsplit = SplitLength(boundingBox.X, boundingBox.Width, columns);
        var ysplit = SplitLength(boundingBox.Y, boundingBox.Height, rows);
        var buckets = new List<GridBucket>();
        // Buckets are listed row by row, with y as the outer loop and x as the inner loop.
        foreach (var ys in ysplit)
        {
            foreach (var xs in xsplit)
            {
                buckets.Add(new GridBucket(this, xs[1], ys[1], xs[0], ys[0]));
            }
        }
        return buckets;
    }

    /// <summary>
    /// Collects the object's pixels inside one half-open rectangle and, in Calculate, adds their
    /// weighted centers to the shared mass center.
    /// </summary>
    private sealed class GridBucket
    {
        private double _maxDistSquare;
        private readonly DistributionBalanceAngleCalculator _outerInstance;
        private readonly int _xStart;
        private readonly int _xEnd;
        private readonly int _yStart;
        private readonly int _yEnd;

        public float TotalValue { get; private set; }

        public float AverageValue { get; private set; }

        public float MaxDistSquare => (float)_maxDistSquare;

        private readonly IList<Pixel2D> _pixels = new List<Pixel2D>();

        public GridBucket(DistributionBalanceAngleCalculator outerInstance, int bucketWidth, int bucketHeight, int xOffset, int yOffset)
        {
            _outerInstance = outerInstance;
            _xStart = xOffset;
            _xEnd = _xStart + bucketWidth;
            _yStart = yOffset;
            _yEnd = _yStart + bucketHeight;
        }
        
        public void Calculate(float[] massCenter, RtPixelFloat centerPoint, RtRectangle boundingBox)
        {
            // An empty bucket leaves TotalValue and AverageValue at 0 and adds nothing to the mass
            // center.
            if (_pixels.Count <= 0)
            {
                return;
            }
            foreach (var pixel in _pixels)
            {
                var value = _outerInstance.GetNormalizedValue(pixel.Y, pixel.X);
                TotalValue += value;
                
                // calculate the middle of the pixel instead of the top left corner
                double myX = pixel.X - boundingBox.X + 0.5;
                double myY = pixel.Y - boundingBox.Y + 0.5;
                massCenter[0] += (float)(myX * value);
                massCenter[1] += (float)(myY * value);

                double xDist = myX - centerPoint.X;
                double yDist = myY - centerPoint.Y;
                _maxDistSquare = Math.Max(xDist * xDist + yDist * yDist, _maxDistSquare);
            }
            AverageValue = TotalValue / _pixels.Count;
        }

        public void AddPixelIfWithinBounds(int x, int y)
        {
            if (Within(x, _xStart, _xEnd) && Within(y, _yStart, _yEnd)) {
                _pixels.Add(new Pixel2D(x, y));
            }
        }

        private bool Within(int x, int min, int max)
        {
            return x >= min && x < max;
        }

        public override string ToString()
        {
            return "[" + _xStart + "-" + _xEnd + "," + _yStart + "-" + _yEnd + "] " + AverageValue;
        }

        private class Pixel2D
        {
            public readonly int X;
            public readonly int Y;

            public Pixel2D(int x, int y)
            {
                X = x;
                Y = y;
            }

            public override string ToString()
            {
                return X + "," + Y;
            }
        }
    }

    /// <summary>
    /// Returns count pairs of [start, width]; each start is the floor of a multiple of
    /// length/count, and every width is ceil(length/count). Example: offset 0, length 10 and count
    /// 3 give step 3.33 and width 4, with starts 0, 3 and 6, so the ranges [0,4), [3,7) and [6,10)
    /// overlap at 3 and 6.
    /// </summary>
    public virtual int[][] SplitLength(int offset, int length, int count)
    {
        var result = RectangularArrays.ReturnRectangularIntArray(count, 2);
        var step = (double)length / count;
        var n = (int) Math.Ceiling(step);
        double pos = 0;
        for (var i = 0; i < count; i++)
        {
            result[i][0] = (int) pos + offset;
            result[i][1] = n;
            pos += step;
        }
        return result;
    }
}
