using System.Collections.Generic;

namespace Jallavia.Breeze.Api.RealTime.Usgs;

/// <summary>
/// Upper convex hull of a spectrum, the continuum that lies on or above every band.
/// </summary>
public static class ConvexHull
{
    public readonly record struct Point(int X, float Y);

    /// <summary>
    /// The points must be in ascending X; the result holds the hull vertices from the first point
    /// to the last, in ascending X.
    /// </summary>
    public static List<Point> Compute(List<Point> points)
    {
        var hull = new List<Point>();
        foreach (var point in points)
        {
            // Drop the last vertex while it lies on or below the line from the one before it to
            // the new point.
            while (hull.Count >= 2 && Cross(hull[^2], hull[^1], point) >= 0)
            {
                hull.RemoveAt(hull.Count - 1);
            }

            hull.Add(point);
        }

        return hull;
    }

    private static float Cross(Point o, Point a, Point b) =>
        (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
}
