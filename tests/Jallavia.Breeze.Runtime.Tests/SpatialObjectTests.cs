/*
 * Builds pixel objects from text rows, where 'x' is a pixel shifted by (10, 20), and checks what
 * RtObjectValues.Analyse derives for each object mode. It checks the bounding box and centre, when
 * and how the border path is traced, and the radius-mode axes, orientation and regularity.
 */
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Runtime.Tests;

public class SpatialObjectTests
{
    private static RtPixelCubeList Pixels(params string[] rows)
    {
        var list = new RtPixelCubeList(4);
        for (int y = 0; y < rows.Length; y++)
            for (int x = 0; x < rows[y].Length; x++)
                if (rows[y][x] == 'x') list.Add(x + 10, y + 20, 1);
        return list;
    }

    private static (int, int)[] Border(RtObjectValues values) =>
        values.Path.First.Pixels.Take(values.Path.First.Length).Select(p => (p.X, p.Y)).ToArray();

    [Fact]
    public void BorderIsTracedClockwiseOnlyForBorderModesAndKeptWithReusePath()
    {
        var ring = Pixels("xxx", "x.x", "xxx");
        var values = new RtObjectValues();

        values.Analyse(ring, new ObjectModes(ObjectMode.Normal), false);
        Assert.Equal(new RtRectangle(10, 20, 3, 3), values.BoundingBox);
        Assert.Equal(new RtPixelFloat(11, 21), values.CenterPoint);
        // Normal mode traces no border, so the path stays empty.
        Assert.Equal(0, values.Path.First.Length);

        values.Analyse(ring, new ObjectModes(ObjectMode.Border), false);
        // The trace starts at the top-left pixel and goes clockwise around the ring, giving 8
        // points for the 8 ring pixels.
        Assert.Equal([(10, 20), (11, 20), (12, 20), (12, 21), (12, 22), (11, 22), (10, 22), (10, 21)], Border(values));
        Assert.Equal(8, values.Circumference);

        // A one-pixel arm is walked out and back (diagonal steps count); a lone pixel is its own border.
        values.Analyse(Pixels("xx", ".x", ".x"), new ObjectModes(ObjectMode.ObjectShape), false);
        Assert.Equal([(10, 20), (11, 20), (11, 21), (11, 22), (11, 21)], Border(values));
        values.Analyse(Pixels("x"), new ObjectModes(ObjectMode.Border), false);
        Assert.Equal([(10, 20)], Border(values));

        // With reusePath true the previous path, the lone pixel, is kept instead of tracing the
        // ring again.
        values.Analyse(ring, new ObjectModes(ObjectMode.Border), true);
        Assert.Equal([(10, 20)], Border(values));
    }

    [Fact]
    public void RadiusModeGivesAxesAndOrientation()
    {
        var values = new RtObjectValues();
        values.Analyse(Pixels("xxxxxxxxx"), new ObjectModes(ObjectMode.Radius), false);
        // The x offsets 0..8 have a variance of 60/9, so D1 is four standard deviations. A
        // straight line has no spread across it, so D2 is 0.
        Assert.Equal(4 * MathF.Sqrt(60f / 9), values.D1, 3);
        Assert.Equal(0, values.D2, 3);
        Assert.Equal(0, values.Orientation, 3);

        values.Analyse(Pixels("x", "x", "x"), new ObjectModes(ObjectMode.Radius), false);
        Assert.Equal(MathF.PI / 2, MathF.Abs(values.Orientation), 3);

        values.Analyse(Pixels("xxx", "xxx", "xxx"), new ObjectModes(ObjectMode.Radius), false);
        // A filled 3x3 square is expected to count as fully regular.
        Assert.Equal(1, values.Regularity, 3);
    }
}
