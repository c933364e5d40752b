/*
 * Builds and reads the acknowledgement sent in reply to a broadcast. MakePacket lays out an
 * unframed array: a four-byte header, then the serial, an IPv4 address, a fixed MAC and two
 * big-endian ports. Its first byte is not 0xBC, so the base constructor splits it into DataHeader
 * and DataPayload. The read properties index DataPayload, so their offsets are the build offsets
 * minus 4.
 */
using System.Linq;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Runtime.DeeTee.Packet;

public class BroadcastAckPacket : DeeTeePacket
{
#pragma warning disable
    private static readonly byte[] _packetCmd = { 0x01, 0x00, 0x00, 0x2E, };
    private static readonly byte[] _simulatedMac = { 0xFF, 0xBE, 0xEF, 0xFA, 0xCE, 0xFF };
#pragma warning restore
    /// <summary>
    /// Offsets into the full array, including the four-byte header; the matching payload indexes
    /// are 4 lower (IP at 36 becomes DataPayload[32]).
    /// </summary>
    private static readonly int headeroffset = 0;
    private static readonly int serialoffset = 4;
    private static readonly int ipoffset = 36;
    private static readonly int macoffset = 40;
    private static readonly int commandPortOffset = 46;
    private static readonly int imagePortOffset = 48;
    private static readonly int crcOffset = 50;
#pragma warning restore

    public BroadcastAckPacket(byte[] data) : base(data)
    {
    }

    public BroadcastAckPacket(string data) : this(Checksum.HexStringToBytes(data))
    {
    }

    public BroadcastAckPacket(string serial, string ip, short commandPort, short imagePort) : this(
        MakePacket(serial, ip, commandPort, imagePort)
    )
    {
    }

    private static byte[] MakePacket(string serial, string ip, short commandPort, short imagePort)
    {
        // 54 bytes in total: the header plus a 50-byte payload. The last four bytes, from
        // crcOffset on, stay zero.
        var packet = new byte[crcOffset + 4];

        // PacketHeaderOffset
        Array.Copy(_packetCmd, 0, packet, headeroffset, _packetCmd.Length);

        // SerialNumber
        var bytes = Checksum.HexStringToBytes(serial);
        // The serial is a hex string, left-aligned in its 32-byte field with zero bytes after it;
        // e.g. "ABCD" reads back from Serial as ABCD followed by 60 zeros.
        Array.Copy(bytes, 0, packet, serialoffset, bytes.Length);

        // IP address
        var dotSplit = ip.Split('.');
        // Needs at least four dotted parts, each from 0 to 255; otherwise the indexing or
        // byte.Parse throws.
        for (var i = 0; i < 4; i++)
        {
            packet[ipoffset + i] = byte.Parse(dotSplit[i]);
        }

        Array.Copy(_simulatedMac, 0, packet, macoffset, _simulatedMac.Length);

        // PacketSize = 46, Command Port
        ByteHandler.ToBytesShortBigEndian(
            packet,
            commandPortOffset,
            commandPort
        );
        ByteHandler.ToBytesShortBigEndian(packet, imagePortOffset, imagePort);

        return packet;
    }

    private static string MakeCrc(string cmd, string errid, string dmid, int size, byte[] payload)
    {
        return Checksum.Crc32(
            cmd + errid + dmid + size.ToString("X2") +
            Checksum.BytesToHexString(payload.Take(payload.Count() - 4).ToArray())
        );
    }

    private void Validate()
    {
        var calculatedCrc = Checksum.BytesToHexString(DataPayload.Skip(DataPayload.Count() - 4).ToArray());
        if (Crc != calculatedCrc)
        {
            throw new ArgumentException("CRC mismatch");
        }
    }


    public string Serial => Checksum.BytesToHexString(DataPayload.Take(32).ToArray());
    public string IP => $"{DataPayload[32]}.{DataPayload[33]}.{DataPayload[34]}.{DataPayload[35]}";

    /// <summary>
    /// The ushort cast keeps ports above 32767 positive: 50000 is passed as the short -15536,
    /// stored as C3 50, and reads back as 50000.
    /// </summary>
    public int CommandPort => (ushort)ByteHandler.ToShortBigEndian(DataPayload, 42);
    public int ImagePort => (ushort)ByteHandler.ToShortBigEndian(DataPayload, 44);
}
