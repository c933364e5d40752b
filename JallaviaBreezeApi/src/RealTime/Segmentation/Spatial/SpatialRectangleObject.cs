/*
 * Describes an axis-aligned rectangle of pixels from its position and size alone, with no pixel
 * storage. Count, centre and outline are derived from the box, and ForEveryPixel walks it row by
 * row.
 */
using Jallavia.Breeze.Api.Util.Image;

namespace Jallavia.Breeze.Api.RealTime.Segmentation.Spatial;

/// <summary>
/// Every pixel of a rectangle, e.g. the whole scan as the area the first segmentation works on.
/// </summary>
public class SpatialRectangleObject : ISpatialObject
{
    public SpatialRectangleObject(int x, int y, int width, int height)
    {
        BoundingBox = new RtRectangle(x, y, width, height);
        // This is the centre of the inclusive pixel range: x 0 and width 4 give 1.5, halfway
        // between pixels 1 and 2.
        CenterPoint = new RtPixelFloat(x + (width - 1) / 2f, y + (height - 1) / 2f);
        int right = x + width - 1, bottom = y + height - 1;
        // The outline is the four inclusive corner pixels, in the order top left, top right,
        // bottom right, bottom left.
        Path.Add(new RtPixelList([new(x, y), new(right, y), new(right, bottom), new(x, bottom)], 4));
    }

    public RtRectangle BoundingBox { get; }

    public RtPixelFloat CenterPoint { get; }

    public RtPathList Path { get; } = new();

    public int Count => BoundingBox.Width * BoundingBox.Height;

    public int Width => BoundingBox.Width;

    public int Height => BoundingBox.Height;

    public float Resolution { get; set; } = 1f;

    public AxisPercentages? AxisPercentages { get; set; }

    public void ForEveryPixel(Action<int, int> pixelCallback)
    {
        for (int y = BoundingBox.Y; y < BoundingBox.Y + BoundingBox.Height; y++)
        {
            for (int x = BoundingBox.X; x < BoundingBox.X + BoundingBox.Width; x++)
            {
                pixelCallback(x, y);
            }
        }
    }

    /// <summary>
    /// Every pixel is reported with z 1.
    /// </summary>
    public void ForEveryPixelWithZ(Action<int, int, int> pixelCallback) => ForEveryPixel((x, y) => pixelCallback(x, y, 1));
}
