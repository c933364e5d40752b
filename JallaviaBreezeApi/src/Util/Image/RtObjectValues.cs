namespace Jallavia.Breeze.Api.Util.Image
{
    /// <summary>
    /// The measures of an object's pixels. The bounding box and centre are always taken; the
    /// border (Border, ObjectShape) and the axes (Radius) only for the modes asking for them.
    /// </summary>
    public class RtObjectValues
    {
        // Moore neighbours clockwise from east, with Y pointing down the lines.
        private static readonly int[] Dx = [1, 1, 0, -1, -1, -1, 0, 1];
        private static readonly int[] Dy = [0, 1, 1, 1, 0, -1, -1, -1];

        public RtRectangle BoundingBox { get; private set; }

        public RtPixelFloat CenterPoint { get; private set; }

        public RtPathList Path { get; } = new();

        public float Resolution { get; set; } = 1f;

        /// <summary>
        /// Number of border pixels of all outlines.
        /// </summary>
        public int Circumference { get; private set; }

        /// <summary>
        /// Minor over major axis: 1 for a circle, towards 0 for a line.
        /// </summary>
        public float Regularity { get; private set; }

        /// <summary>
        /// 4 pi area / circumference squared.
        /// </summary>
        public float Roundness { get; private set; }

        /// <summary>
        /// Angle of the major axis to the line direction, in radians.
        /// </summary>
        public float Orientation { get; private set; }

        /// <summary>
        /// Length of the major axis of the ellipse with the same second moments.
        /// </summary>
        public float D1 { get; private set; }

        /// <summary>
        /// Length of the minor axis.
        /// </summary>
        public float D2 { get; private set; }

        /// <summary>
        /// With reusePath the outlines already set (e.g. of merged parts) are kept instead of
        /// tracing the border again.
        /// </summary>
        public void Analyse(RtPixelCubeList points, ObjectModes modes, bool reusePath)
        {
            var pixels = points.Pixels;
            int count = points.Length;
            if (count == 0)
            {
                BoundingBox = default;
                CenterPoint = default;
                if (!reusePath) Path.Clear();
                return;
            }

            int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
            double sumX = 0, sumY = 0;
            for (int i = 0; i < count; i++)
            {
                var p = pixels[i];
                if (p.X < minX) minX = p.X;
                if (p.X > maxX) maxX = p.X;
                if (p.Y < minY) minY = p.Y;
                if (p.Y > maxY) maxY = p.Y;
                sumX += p.X;
                sumY += p.Y;
            }

            BoundingBox = new RtRectangle(minX, minY, maxX - minX + 1, maxY - minY + 1);
            float cx = (float)(sumX / count), cy = (float)(sumY / count);
            CenterPoint = new RtPixelFloat(cx, cy);

            if (modes.Contains(ObjectMode.Radius))
            {
                double xx = 0, yy = 0, xy = 0;
                for (int i = 0; i < count; i++)
                {
                    double dx = pixels[i].X - cx, dy = pixels[i].Y - cy;
                    xx += dx * dx;
                    yy += dy * dy;
                    xy += dx * dy;
                }
                xx /= count;
                yy /= count;
                xy /= count;
                // Eigenvalues of the covariance; an ellipse with axis a has variance a^2/16 along it.
                double root = Math.Sqrt((xx - yy) * (xx - yy) / 4 + xy * xy);
                double l1 = (xx + yy) / 2 + root, l2 = Math.Max(0, (xx + yy) / 2 - root);
                D1 = (float)(4 * Math.Sqrt(l1));
                D2 = (float)(4 * Math.Sqrt(l2));
                Orientation = (float)(0.5 * Math.Atan2(2 * xy, xx - yy));
                Regularity = D1 > 0 ? D2 / D1 : 1f;
            }

            if (modes.Contains(ObjectMode.Border) || modes.Contains(ObjectMode.ObjectShape))
            {
                if (!reusePath)
                {
                    Path.Clear();
                    Path.Add(TraceBorder(pixels, count, BoundingBox));
                }
                int circumference = 0;
                for (int i = 0; i < Path.Count; i++) circumference += Path[i].Length;
                Circumference = circumference;
                Roundness = (float)(4 * Math.PI * count / ((double)circumference * circumference));
            }
        }

        /// <summary>
        /// Moore-neighbour tracing of the outer border, clockwise from the top-left pixel; it stops
        /// when the start pixel is left again in the same direction.
        /// </summary>
        private static RtPixelList TraceBorder(RtPixelCube[] pixels, int count, RtRectangle box)
        {
            // The mask has one empty pixel around the box, so neighbours never leave it.
            var mask = new bool[box.Height + 2, box.Width + 2];
            for (int i = 0; i < count; i++)
            {
                mask[pixels[i].Y - box.Y + 1, pixels[i].X - box.X + 1] = true;
            }

            int sx = 0, sy = 0;
            for (int y = 1; y <= box.Height && sx == 0; y++)
            {
                for (int x = 1; x <= box.Width; x++)
                {
                    if (mask[y, x])
                    {
                        sx = x;
                        sy = y;
                        break;
                    }
                }
            }

            var border = new List<RtPixel>();
            int cx = sx, cy = sy, back = 4, firstDir = -1;
            while (true)
            {
                int found = -1;
                for (int k = 1; k <= 8; k++)
                {
                    int d = (back + k) % 8;
                    if (mask[cy + Dy[d], cx + Dx[d]])
                    {
                        found = d;
                        break;
                    }
                }
                if (found < 0)
                {
                    border.Add(new RtPixel(cx + box.X - 1, cy + box.Y - 1));
                    break;
                }
                if (cx == sx && cy == sy)
                {
                    if (found == firstDir) break;
                    if (firstDir < 0) firstDir = found;
                }
                border.Add(new RtPixel(cx + box.X - 1, cy + box.Y - 1));
                // The neighbour looked at before the found one is empty; it is where the search
                // around the next pixel starts.
                int bd = (found + 7) % 8;
                int bx = cx + Dx[bd], by = cy + Dy[bd];
                cx += Dx[found];
                cy += Dy[found];
                back = Direction(bx - cx, by - cy);
            }

            return new RtPixelList(border.ToArray(), border.Count);
        }

        private static int Direction(int dx, int dy)
        {
            for (int d = 0; d < 8; d++)
            {
                if (Dx[d] == dx && Dy[d] == dy) return d;
            }
            throw new ArgumentException($"({dx}, {dy}) is not a neighbour");
        }

        public void CleanUp()
        {
            Path.Clear();
        }
    }
}
