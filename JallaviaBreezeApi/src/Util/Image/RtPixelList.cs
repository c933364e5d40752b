namespace Jallavia.Breeze.Api.Util.Image
{
    /// <summary>
    /// The first Length entries of Pixels, e.g. the border of an object; the array can be longer.
    /// </summary>
    public class RtPixelList
    {
        public RtPixelList(RtPixel[] pixels, int length)
        {
            Pixels = pixels;
            Length = length;
        }

        public RtPixel[] Pixels { get; }
        public int Length { get; }

        public RtPixelList Copy() => new(Pixels[..Length], Length);
    }
}
