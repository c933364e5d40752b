/*
 * Packs 32- and 16-bit integers into byte arrays and reads them back, in big-endian order except
 * for one little-endian short writer. The writers that fill an existing buffer return the position
 * just after the written bytes, so several values can be written one after another.
 */
namespace Jallavia.Hardware.Device.Util
{
    public static class ByteHandler
    {
        public static int ToBytesIntBigEndian(this byte[] buffer, int pos, uint value)
        {
            // Writes the most significant byte first, so 0x01020304 is stored as 01 02 03 04.
            buffer[pos + 0] = (byte)(value >> 24);
            buffer[pos + 1] = (byte)(value >> 16);
            buffer[pos + 2] = (byte)(value >> 8);
            buffer[pos + 3] = (byte)value;
            return pos + 4;
        }

        public static byte[] ToBytesIntBigEndian(int value)
        {
            byte[] data = new byte[4];
            ToBytesIntBigEndian(data, 0, (uint)value);
            return data;
        }

        public static int ToIntBigEndian(this byte[] data, int pos = 0)
        {
            // The top byte lands in the sign bit, so FF FF FF FE reads as -2. Fewer than four
            // bytes from pos throws.
            return data[0 + pos] << 24 | data[1 + pos] << 16 | data[2 + pos] << 8 | data[3 + pos] << 0;
        }

        public static int ToBytesShortBigEndian(this byte[] buffer, int pos, short value)
        {
            buffer[pos + 0] = (byte)(value >> 8);
            buffer[pos + 1] = (byte)value;
            return pos + 2;
        }

        public static int ToBytesShortLittleEndian(byte[] buffer, int pos, short value)
        {
            // Writes the least significant byte first, the reverse of ToBytesShortBigEndian. This
            // one is not an extension method.
            buffer[pos + 0] = (byte)value;
            buffer[pos + 1] = (byte)(value >> 8);
            return pos + 2;
        }

        public static byte[] ToBytesShortBigEndian(short value)
        {
            byte[] data = new byte[2];
            ToBytesShortBigEndian(data, 0, value);
            return data;
        }

        public static short ToShortBigEndian(this byte[] data, int pos = 0)
        {
            // The short cast restores the sign, so FF FE reads as -2.
            return (short)(data[0 + pos] << 8 | data[1 + pos] << 0);
        }
    }
}
