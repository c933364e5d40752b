/*
 * Checks the spatial segmentations on small synthetic reflectance frames, and the static geometry
 * helpers of AxisPercentageSegmentation. Lines turns each string row into one two-band frame whose
 * band mean is set by the character, so a picture drawn in text becomes the input of Perform. The
 * references and the other parts of RtFramesAndRefs are passed as null.
 */
using System.Drawing;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Type;
using static Jallavia.Breeze.Api.Util.Measure.SpectralReference;

namespace Jallavia.Breeze.Runtime.Tests;

public class RegistryFunctionTests
{
    /// <summary>
    /// One line per row of two-band reflectance; '.' is 0, 'x' has a mean of 1 and 'o' of 3.
    /// </summary>
    private static RtFramesAndRefs Lines(params string[] rows)
    {
        var frames = new RtFrameStackList();
        foreach (var row in rows)
        {
            // Each row is one line as wide as its string, with two bands named by index.
            var frame = new RtFrame(new BandCount(2), new LineWidth(row.Length), BandNames.FromIndex(2), 1);
            for (int x = 0; x < row.Length; x++)
            {
                var mean = row[x] switch { 'x' => 1f, 'o' => 3f, _ => 0f };
                // The bands sit 0.5 either side of the mean, so 'x' gives 0.5 and 1.5, 'o' gives
                // 2.5 and 3.5, and '.' gives -0.5 and 0.5.
                frame[0, x] = mean - 0.5f;
                frame[1, x] = mean + 0.5f;
            }
            frames.Add(new RtFrameStack(null) { ReflectanceFrame = frame });
        }
        return new RtFramesAndRefs(frames, (WhiteReference)null!, (DarkReference)null!, null!, null!, null!, null!);
    }

    [Fact]
    public void IntensitySegmentationKeepsConnectedPixelsWithinTheIntensityRange()
    {
        var refs = Lines(
            "xx..oo....",
            "xx..oo..xx",
            ".......xxx");
        var segmentation = new IntensitySegmentation(new IntensitySegmentation.IntensitySegmentationInfo());
        // A minimum area of 0 keeps objects of any size.
        segmentation.GetParameterByName("minarea").SetValue(0);
        // With min 0.5 and max 2, only the 'x' pixels (mean 1) fall in range, while 'o' at 3 and
        // '.' at 0 fall outside it.
        segmentation.GetParameterByName("min").SetValue(0.5);
        segmentation.GetParameterByName("max").SetValue(2);

        var objects = segmentation.Perform(refs, new SpatialRectangleObject(0, 0, 10, 3), "seg-intensity");

        // The 2 by 2 block at the top left is one object. The x's at row 1, columns 8 and 9, and
        // at row 2, columns 7 to 9, touch and form the second: 5 pixels at x 7, y 1, 3 wide and 2
        // high.
        Assert.Equal(2, objects.Count);
        Assert.Equal(new RtRectangle(0, 0, 2, 2), objects[0].BoundingBox);
        Assert.Equal(5, objects[1].Count);
        Assert.Equal(new RtRectangle(7, 1, 3, 2), objects[1].BoundingBox);

        // A minimum area drops the smaller object.
        segmentation.GetParameterByName("minarea").SetValue(5);
        // The 4-pixel block falls under 5, and the 5-pixel object stays.
        Assert.Single(segmentation.Perform(refs, new SpatialRectangleObject(0, 0, 10, 3), "seg-intensity"));
    }

    [Fact]
    public void MassCenterRectangleHoldingNoPixelOfTheAreaGivesNoObject()
    {
        // Without a size (the defaults of 0 by 0) the rectangle holds none of the area's pixels.
        var segmentation = new MassCenterSegmentation(new MassCenterSegmentation.MassCenterSegmentationInfo());
        Assert.Empty(segmentation.Perform(Lines("xx", "xx"), new SpatialRectangleObject(0, 0, 2, 2), "seg-center"));
    }

    [Fact]
    public void AxisPercentagesRunAlongTheLongAxisFromStartToEnd()
    {
        // A horizontal bar 10 wide and 2 high: the axis runs along x.
        var presence = new bool[10, 2];
        // presence is indexed [x, y].
        for (int x = 0; x < 10; x++) presence[x, 0] = presence[x, 1] = true;

        var center = AxisPercentageSegmentation.CalculateMassCenter(presence, 10, 2);
        // The mass center is the mean position: x from 0 to 9 averages 4.5, and y of 0 and 1
        // averages 0.5.
        Assert.Equal(new PointF(4.5f, 0.5f), center);
        var axis = AxisPercentageSegmentation.CalculateAxisPercentages(presence, 10, 2);
        Assert.Equal(0, axis.StartPoint.X);
        Assert.Equal(9, axis.EndPoint.X);

        Assert.Equal(0, AxisPercentageSegmentation.CalculatePositionPercentage(new Point(0, 1), axis.StartPoint, axis.EndPoint, axis.Rad), 3);
        // Point x 4 lies 4 of the 9 units from start to end, so 400 / 9, about 44.44 percent.
        Assert.Equal(400 / 9.0, AxisPercentageSegmentation.CalculatePositionPercentage(new Point(4, 1), axis.StartPoint, axis.EndPoint, axis.Rad), 3);
        // The end gives 100 from row 0 while the start gave 0 from row 1, so the row across the
        // bar doesn't move the percentage.
        Assert.Equal(100, AxisPercentageSegmentation.CalculatePositionPercentage(new Point(9, 0), axis.StartPoint, axis.EndPoint, axis.Rad), 3);
    }
}
