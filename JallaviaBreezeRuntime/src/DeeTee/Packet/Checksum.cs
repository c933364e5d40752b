/*
 * Hex-string and CRC helpers shared by the packet classes. Crc32 accepts hex in either case,
 * converts it to bytes and returns the CRC as eight uppercase hex digits, so callers build the CRC
 * input by concatenating hex-formatted fields.
 */
namespace Jallavia.Breeze.Runtime.DeeTee.Packet;

public class Checksum
{
    public static string Crc32(string str)
    {
        var data = HexStringToBytes(str);
        // CRC-32/MPEG-2 style: initial value all ones, polynomial 0x04C11DB7, bits processed most
        // significant first, no reflection and no final XOR.
        var crc = CRC32_MPEG_2(data, data.Length);

        var toReturn = crc.ToString("X8");
        toReturn = toReturn.Length == 8 ? toReturn : '0' + toReturn;
        return toReturn;
    }

    public static string Crc32(byte[] data)
    {
        return Crc32(BytesToHexString(data));
    }

    public static byte[] HexStringToBytes(string hexString, int numberOfBytes = -1)
    {
        // Spaces are ignored, and an odd-length string gets a leading 0, so "ABC" gives 0A BC.
        hexString = hexString.Replace(" ", "");

        if ((hexString.Length % 2) != 0)
            hexString = '0' + hexString;

        // Left-pads with zero bytes up to numberOfBytes, so "AB" with 3 gives 00 00 AB. A longer
        // input is never truncated.
        if (numberOfBytes > hexString.Length / 2)
        {
            for (var i = numberOfBytes - (hexString.Length / 2); i > 0; i--)
            {
                hexString = "00" + hexString;
            }
        }

        var returnBytes = new byte[hexString.Length / 2];
        for (var i = 0; i < returnBytes.Length; i++)
            returnBytes[i] = Convert.ToByte(hexString.Substring(i * 2, 2), 16);
        return returnBytes;
    }

    public static byte[] GetBytes(int value)
    {
        // Uses host byte order, unlike the big-endian helpers the packets use.
        return BitConverter.GetBytes(value);
    }

    public static string BytesToHexString(byte[] data)
    {
        var toReturn = "";
        // null and an empty array both give "".
        if (data == null || data.Length == 0)
        {
            return toReturn;
        }

        foreach (var b in data)
        {
            toReturn += b.ToString("X2");
        }

        return toReturn;
    }

    private static uint CRC32_MPEG_2(byte[] data, int length)
    {
        const uint poly = 0x04c11db7;
        var crc = uint.MaxValue;
        var i = (uint)0;
        while (length-- != 0)
        {
            crc ^= ((uint)data[i] << 24);
            i++;
            for (var k = 8; k > 0; k--)
            {
                if ((crc & 0x80000000) != 0)
                    crc = (crc << 1) ^ poly;
                else
                    crc <<= 1;
            }
        }

        return crc;
    }
}
