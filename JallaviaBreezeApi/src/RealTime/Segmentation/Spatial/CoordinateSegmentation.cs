/*
 * Turns the four parameters into an absolute rectangle offset from the top-left corner of the base
 * area's bounding box. It keeps only the base-area pixels inside that rectangle, passing them to
 * the base class as one object.
 */
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;

/// <summary>
/// One object from the base area's pixels inside the rectangle "x", "y", "width", "height",
/// given relative to the base area's bounding box; nothing when none lies inside.
/// </summary>
public class CoordinateSegmentation : AbstractSegmentation
{
    private readonly NumberParameter _xParameter;
    private readonly NumberParameter _yParameter;
    private readonly NumberParameter _widthParameter;
    private readonly NumberParameter _heightParameter;

    public CoordinateSegmentation(AbstractSegmentationInfo info) : base(info)
    {
        AddParameter(_xParameter = new NumberParameter("x", 0));
        AddParameter(_yParameter = new NumberParameter("y", 0));
        AddParameter(_widthParameter = new NumberParameter("width", 10));
        AddParameter(_heightParameter = new NumberParameter("height", 10));
        AddOutput("value");
    }

    public override SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, string segmentationId)
    {
        var bbox = baseArea.BoundingBox;
        // For a bounding box at (40, 100) with x 5 and y 2, left is 45 and top is 102.
        int left = bbox.X + _xParameter.ValueInt, top = bbox.Y + _yParameter.ValueInt;
        // With width and height 10, right is 55 and bottom is 112.
        int right = left + _widthParameter.ValueInt, bottom = top + _heightParameter.ValueInt;
        return SingleObjectOf(baseArea, (x, y) => x >= left && x < right && y >= top && y < bottom);
    }

    public class CoordinateSegmentationInfo : AbstractSegmentationInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new CoordinateSegmentation(this);
        public override string Name => "CoordinateSegmentation";
    }
}
