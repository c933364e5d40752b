/*
 * Builds a presence mask of the base area over its bounding box. It then keeps, through
 * SingleObjectOf, only the pixels whose whole square neighbourhood of side 2 * border + 1 lies
 * inside the mask.
 */
using Jallavia.Breeze.Api.Entry.Tree.FunctionTree;
using Jallavia.Breeze.Api.RealTime.Descriptor.Parameter;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;

/// <summary>
/// The representative core of the base area: its pixels that lie at least "border" pixels away
/// from every pixel outside it, so edge pixels do not enter averages.
/// </summary>
public class RepresentativeSegmentation : AbstractSegmentation
{
    private readonly NumberParameter _borderParameter;

    public RepresentativeSegmentation(AbstractSegmentationInfo info) : base(info)
    {
        AddParameter(_borderParameter = new NumberParameter("border", 2));
        AddOutput("value");
    }

    public override SpatialObjectList Perform(RtFramesAndRefs framesAndRefs, ISpatialObject baseArea, string segmentationId)
    {
        var border = _borderParameter.ValueInt;
        var bbox = baseArea.BoundingBox;
        // The mask is indexed relative to the bounding box, so it costs Width * Height booleans
        // whatever the area's pixel count.
        var presence = new bool[bbox.Width, bbox.Height];
        baseArea.ForEveryPixel((x, y) => presence[x - bbox.X, y - bbox.Y] = true);
        return SingleObjectOf(baseArea, (x, y) =>
        {
            int lx = x - bbox.X, ly = y - bbox.Y;
            // A neighbour beyond the box or not in the area rejects the pixel. On a full 10 x 10
            // area with border 2, only the 6 x 6 core from 2 to 7 remains; a border of 0 or below
            // keeps every pixel.
            for (var dy = -border; dy <= border; dy++)
            {
                for (var dx = -border; dx <= border; dx++)
                {
                    int nx = lx + dx, ny = ly + dy;
                    if (nx < 0 || ny < 0 || nx >= bbox.Width || ny >= bbox.Height || !presence[nx, ny]) return false;
                }
            }
            return true;
        });
    }

    public class RepresentativeSegmentationInfo : AbstractSegmentationInfo
    {
        public override AbstractBreezeFunction CreateFunction() => new RepresentativeSegmentation(this);
        public override string Name => "RepresentativeSegmentation";
    }
}
