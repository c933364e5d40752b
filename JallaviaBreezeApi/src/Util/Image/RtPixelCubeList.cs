namespace Jallavia.Breeze.Api.Util.Image
{
    /// <summary>
    /// Growing list of pixel cubes: the first Length entries of Pixels are in use. Reset empties
    /// it but keeps the array for reuse.
    /// </summary>
    public class RtPixelCubeList
    {
        public RtPixelCubeList(int capacity)
        {
            Pixels = new RtPixelCube[capacity];
        }

        public RtPixelCube[] Pixels { get; private set; }
        public int Length { get; private set; }

        public RtPixelCube this[int index] => Pixels[index];

        public RtPixelCube Add(int x, int y, int z)
        {
            EnsureCapacity(Length + 1);
            Pixels[Length] = new RtPixelCube(x, y, z);
            return Pixels[Length++];
        }

        public void AddRange(RtPixelCubeList list)
        {
            EnsureCapacity(Length + list.Length);
            Array.Copy(list.Pixels, 0, Pixels, Length, list.Length);
            Length += list.Length;
        }

        private void EnsureCapacity(int size)
        {
            if (size > Pixels.Length)
            {
                var pixels = Pixels;
                Array.Resize(ref pixels, Math.Max(size, pixels.Length * 2));
                Pixels = pixels;
            }
        }

        public void Reset() => Length = 0;

        /// <summary>
        /// Moves every pixel up by value lines, e.g. when the lines before them are dropped.
        /// </summary>
        public void DecreaseY(int value)
        {
            for (int i = 0; i < Length; i++)
            {
                Pixels[i].Y -= value;
            }
        }

        public void CleanUp()
        {
            Pixels = [];
            Length = 0;
        }
    }
}
