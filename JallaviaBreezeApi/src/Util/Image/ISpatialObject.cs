namespace Jallavia.Breeze.Api.Util.Image
{
    /// <summary>
    /// An area of the scan that a segmentation found: its pixels (X along the line, Y the line)
    /// and the measures taken of them.
    /// </summary>
    public interface ISpatialObject
    {
        RtRectangle BoundingBox { get; }

        RtPixelFloat CenterPoint { get; }

        /// <summary>
        /// The outlines of the object; First is the outer border.
        /// </summary>
        RtPathList Path { get; }

        int Count { get; }

        int Width { get; }

        int Height { get; }

        /// <summary>
        /// The size of one pixel, e.g. in mm; area measures scale with its square.
        /// </summary>
        float Resolution { get; }

        /// <summary>
        /// The main axis, computed once by the first descriptor that needs it.
        /// </summary>
        AxisPercentages? AxisPercentages { get; set; }

        void ForEveryPixel(Action<int, int> pixelCallback);

        void ForEveryPixelWithZ(Action<int, int, int> pixelCallback);
    }
}
