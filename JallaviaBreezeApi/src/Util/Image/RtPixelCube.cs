namespace Jallavia.Breeze.Api.Util.Image
{
    /// <summary>
    /// A pixel with a depth Z (e.g. a height or class value). Mutable so that lists can shift it
    /// in place.
    /// </summary>
    public struct RtPixelCube
    {
        public int X;
        public int Y;
        public int Z;

        public RtPixelCube(int x, int y, int z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }
}
