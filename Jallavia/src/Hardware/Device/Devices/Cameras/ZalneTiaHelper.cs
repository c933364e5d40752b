using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Jallavia.Hardware.Device.Devices.Cameras;

public class ZalneTiaHelper
{
    /// <summary>
    /// Assumes both arrays are non-null and that backgroundLast is at least as long as background.
    /// </summary>
    public static bool BackgroundDifferent(ZalneTiaHeader zalneTiaHeader)
    {
        for (int i = 0; i < zalneTiaHeader.background.Length; i++)
        {
            if (zalneTiaHeader.background[i] != zalneTiaHeader.backgroundLast[i])
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Writes value.Length elements, not size, when value is non-null. The size only applies to the
    /// null case.
    /// </summary>
    public static void PutIntArray(BinaryWriter buffer, int[] value, int size)
    {
        if (value == null)
        {
            value = new int[size];
        }

        foreach (int t in value)
        {
            buffer.Write(t);
        }
    }

    public static void PutDoubleArray(BinaryWriter buffer, double[] value, uint size)
    {
        if (value == null)
        {
            value = new double[size];
        }

        foreach (double t in value)
        {
            buffer.Write(t);
        }
    }

    /// <summary>
    /// Writes chars through BinaryWriter's UTF-8 encoding. This stays fixed-width only for ASCII,
    /// and a string longer than size makes pad negative, so the byte array allocation throws.
    /// </summary>
    public static void PutBytes(BinaryWriter buffer, string value, int size)
    {
        int pad = size;

        if (value != null)
        {
            buffer.Write(value.ToCharArray());
            pad -= value.Length;
        }

        buffer.Write(new byte[pad]);
    }

    public static int[] ReadIntArray(BinaryReader buffer, int size)
    {
        EnsureAvailable(buffer, size, sizeof(int));
        int[] value = new int[size];

        for (int i = 0; i < value.Length; i++)
        {
            value[i] = buffer.ReadInt32();
        }

        return value;
    }

    public static double[] ReadDoubleArray(BinaryReader buffer, uint size)
    {
        EnsureAvailable(buffer, size, sizeof(double));
        double[] value = new double[size];

        for (int i = 0; i < value.Length; i++)
        {
            value[i] = buffer.ReadDouble();
        }

        return value;
    }

    /// <summary>
    /// Rejects counts larger than the bytes left, before allocating, so a corrupt size cannot force
    /// a huge array. Non-seekable streams skip the check.
    /// </summary>
    private static void EnsureAvailable(BinaryReader buffer, long count, int elementSize)
    {
        Stream stream = buffer.BaseStream;
        if (count > 0 && stream.CanSeek && count > (stream.Length - stream.Position) / elementSize)
        {
            throw new EndOfStreamException();
        }
    }

    /// <summary>
    /// Subset of the bad pixel information designed for serialization and easier visualization.
    /// </summary>
    public record BadPixel
    {
        /// <summary>
        /// Index from left starting at zero.
        /// </summary>
        public int X { get; set; }
        /// <summary>
        /// Index from top starting at zero.
        /// </summary>
        public int Y { get; set; }
        /// <summary>
        /// Index of the next pixel to the left that is not bad.
        /// </summary>
        public int XLeft { get; set; }
        /// <summary>
        /// Index of the next pixel to the right that is not bad.
        /// </summary>
        public int XRight { get; set; }
        /// <summary>
        /// Index of the next pixel to above that is not bad.
        /// </summary>
        public int YUp { get; set; }
        /// <summary>
        /// Index of the next pixel below that is not bad.
        /// </summary>
        public int YDown { get; set; }
    }

    /// <summary>
    /// Analyses which of the bad pixels are adjacent to non-bad pixels. 
    /// </summary>
    /// <param name="badPixels"></param>
    /// <param name="nobp"></param>
    /// <param name="spatialSize"></param>
    /// <param name="spectralSize"></param>
    /// <returns></returns>
    public static List<BadPixel> GetBadPixelMap(int[] badPixels, int nobp, int spatialSize, int spectralSize)
    {
        List<BadPixel> res = new List<BadPixel>();
        int[] frame = new int[spatialSize * spectralSize];
        int count = badPixels == null ? 0 : Math.Min(nobp, badPixels.Length);

        // Every bad pixel is marked before any search starts, so a neighbour search never stops on
        // another bad pixel.
        for (int i = 0; i < count; i++)
        {
            if (badPixels[i] < 1 || badPixels[i] > frame.Length)
            {
                continue;
            }

            // Match with image frame that is one based and not zero based.
            frame[badPixels[i] - 1] = 1;
        }

        for (int i = 0; i < count; i++)
        {
            if (badPixels[i] < 1 || badPixels[i] > frame.Length)
            {
                continue;
            }

            BadPixel bp = new BadPixel();
            // Index 1 with spatialSize 1000 gives X 0, Y 0. Index 1001 gives X 0, Y 1.
            bp.X = (badPixels[i] - 1) % spatialSize;
            bp.Y = (badPixels[i] - 1) / spatialSize;

            int x = bp.X;
            bp.YUp = -1;

            // Search upwards
            for (int y = bp.Y - 1; y >= 0; y--)
            {
                if (frame[y * spatialSize + x] == 0)
                {
                    bp.YUp = y;
                    break;
                }
            }

            bp.YDown = -1;

            // Search downwards
            for (int y = bp.Y + 1; y < spectralSize; y++)
            {
                if (frame[y * spatialSize + x] == 0)
                {
                    bp.YDown = y;
                    break;
                }
            }

            int y1 = bp.Y;

            bp.XLeft = -1;

            // Search left
            for (x = bp.X - 1; x >= 0; x--)
            {
                if (frame[y1 * spatialSize + x] == 0)
                {
                    bp.XLeft = x;
                    break;
                }
            }

            bp.XRight = -1;
            // Search right
            for (x = bp.X + 1; x < spatialSize; x++)
            {
                if (frame[y1 * spatialSize + x] == 0)
                {
                    bp.XRight = x;
                    break;
                }
            }

            // Not very sure that this is an optimal way of doing this.
            if (bp.YUp == -1 && bp.YDown != -1)
            {
                bp.YUp = bp.YDown;
            }
            else if (bp.YDown == -1 && bp.YUp != -1)
            {
                bp.YDown = bp.YUp;
            }

            if (bp.XLeft == -1 && bp.XRight != -1)
            {
                bp.XLeft = bp.XRight;
            }
            else if (bp.XRight == -1 && bp.XLeft != -1)
            {
                bp.XRight = bp.XLeft;
            }

            res.Add(bp);
        }

        return res;
    }

    /// <summary>
    /// True only when every element is strictly positive, so a single zero or negative value counts
    /// as no data.
    /// </summary>
    public static bool HasData(double[] array)
    {
        return array != null && array.Length > 0 && array.All(value => value > 0);
    }
}
