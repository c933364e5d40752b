/*
 * Checks segmentation on tiny one-band images drawn as text. Lines turns each row into a frame
 * whose 'x' pixels have value 1, and MarkSegmentation keeps pixels above 0. Perform groups kept
 * pixels into objects inside a base rectangle, and SegmentationList marks kept pixels block by
 * block.
 */
using Jallavia.Breeze.Api.Entry.Tree.AnalysisTree;
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.RealTime.Holder;
using Jallavia.Breeze.Api.RealTime.Segmentation;
using Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;
using Jallavia.Breeze.Api.Util.Image;
using Jallavia.Breeze.Api.Util.Type;
using static Jallavia.Breeze.Api.Util.Measure.SpectralReference;

namespace Jallavia.Breeze.Runtime.Tests;

public class SegmentationTests
{
    /// <summary>
    /// Keeps the pixels whose first band of the line's Frame is above 0.
    /// </summary>
    private class MarkSegmentation() : AbstractHolderSegmentation(new MarkInfo(), 0)
    {
        public override RtFrame GetRealtimeFrame(RtFrameStack frameStack) => frameStack.Frame!;

        /// <summary>
        /// mf[0, i] is band 0 at column i, so 'x' cells (value 1) are kept and '.' cells (0) are
        /// not.
        /// </summary>
        public override bool GetSegmentationValue(RtFrameStack frameStack, RtFrame mf, int i) => mf[0, i] > 0;

        private class MarkInfo : AbstractSegmentationInfo
        {
            public override AbstractBreezeFunction CreateFunction() => new MarkSegmentation();
            public override string Name => "Mark";
        }
    }

    /// <summary>
    /// One line per row, 'x' marks; each line's frame is split into two blocks (columns 0-4, 5-9).
    /// </summary>
    private static RtFrameStackList Lines(params string[] rows)
    {
        var frames = new RtFrameStackList();
        foreach (var row in rows)
        {
            var frame = new RtFrame(new BandCount(1), new LineWidth(row.Length), BandNames.FromIndex(1), 2);
            for (int x = 0; x < row.Length; x++) frame[0, x] = row[x] == 'x' ? 1 : 0;
            frames.Add(new RtFrameStack(null) { Frame = frame, RawFrame = frame });
        }
        return frames;
    }

    [Fact]
    public void SeparatedBlobsGiveOneObjectEachAndBlocksDoNotSplitObjects()
    {
        var frames = Lines(
            "xxx.......",
            "xxx.......",
            "......xxx.",
            "...xxxxx..");
        // Only the frames matter to this segmentation; the references and the other arguments are
        // passed as null.
        var refs = new RtFramesAndRefs(frames, (WhiteReference)null!, (DarkReference)null!, null!, null!, null!, null!);

        var objects = new MarkSegmentation().Perform(refs, new SpatialRectangleObject(0, 0, 10, 4), "seg-blobs");

        Assert.Equal(2, objects.Count);
        // The first blob, three columns on rows 0 and 1, gives 6 pixels and the box (0, 0, 3, 2)
        // as x, y, width, height.
        Assert.Equal(6, objects[0].Count);
        Assert.Equal(new RtRectangle(0, 0, 3, 2), objects[0].BoundingBox);
        // Columns 3 to 8 cross the block border at 5 and stay one object.
        Assert.Equal(8, objects[1].Count);
        // Row 2 columns 6-8 (3 pixels) touch row 3 columns 3-7 (5 pixels) at columns 6 and 7,
        // giving 8 pixels in a box from column 3, row 2, 6 wide and 2 high.
        Assert.Equal(new RtRectangle(3, 2, 6, 2), objects[1].BoundingBox);

        // Only the part inside the base area is looked at.
        objects = new MarkSegmentation().Perform(refs, new SpatialRectangleObject(0, 0, 10, 2), "seg-blobs");
        Assert.Single(objects);
    }

    [Fact]
    public void SegmentationListMarksTheBlockPixelsEverySegmentationKeeps()
    {
        var frames = Lines("..xxxxx..x");
        var segmentation = new MarkSegmentation();
        var node = (SegmentationNode)segmentation.CreateNode();
        var list = new SegmentationList(null, [node], 1, 1, 2, new LineWidth(10));
        list.SetFrame(frames[0], 0);

        var block0 = list.IsWithinSample(frames[0].Frame!, 0, 0, 0);
        // For row ..xxxxx..x, block 0 is columns 0-4 (..xxx), giving three pixels within, and
        // block 1 is columns 5-9 (xx..x).
        Assert.Equal([false, false, true, true, true], block0.WithinArray);
        Assert.Equal(3, block0.NumberWithin);
        var block1 = list.IsWithinSample(frames[0].Frame!, 0, 0, 1);
        Assert.Equal([true, true, false, false, true], block1.WithinArray);

        // Without segmentations every pixel is worked on.
        Assert.Equal(5, new SegmentationList(null, null, 1, 1, 2, new LineWidth(10)).IsWithinSample(frames[0].Frame!, 0, 0, 1).NumberWithin);
    }
}
