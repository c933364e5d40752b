/*
 * Line-data packets, which use their own header layouts rather than DeeTeePacket's. PixelLine
 * groups one LineHeaderPacket with its LinePayloadPackets. Both packet types strip the framing on
 * construction, keep header and body together in one array, and read their fields from fixed
 * big-endian offsets. ToBytes always re-frames the array with BC BC, a CRC over that array, and FC
 * FC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Runtime.DeeTee.Packet;

public class PixelLine
{
    public LineHeaderPacket LineHeader;
    public LinePayloadPacket[] Lines;
}

public class LineHeaderPacket
{
    private readonly byte[] _data;
    private readonly byte[] _end = { 0xFC, 0xFC };
    private readonly byte[] _start = { 0xBC, 0xBC };

    public LineHeaderPacket(byte[] data)
    {
        // Framing is recognised from the start bytes alone. A framed array loses 2 start, 4 CRC
        // and 2 end bytes; an unframed one loses only its last 4 (CRC) bytes.
        if (data[0] == 0xBC && data[1] == 0xBC)
        {
            _data = new byte[data.Length - 8];
            Array.Copy(data, 2, _data, 0, _data.Length);
        }
        else
        {
            _data = new byte[data.Length - 4];
            Array.Copy(data, 0, _data, 0, _data.Length);
        }
    }

    public LineHeaderPacket(string data) : this(Checksum.HexStringToBytes(data))
    {
    }

    /// <summary>
    /// Header layout: command at 0, line id at 1-2, packet id at 3, payload size at 4-5, line stamp
    /// at 6-9, line size at 10-13. Then come single bytes for pixel size, energy, compression and
    /// DM packet count at 14-17.
    /// </summary>
    public byte Command => _data[0];

    public int LineId => ByteHandler.ToShortBigEndian(_data, 1);

    public int PacketId => _data[3];

    public int PayloadSize => ByteHandler.ToShortBigEndian(_data, 4);

    public int LineStamp => ByteHandler.ToIntBigEndian(_data, 6);

    public int LineSize => ByteHandler.ToIntBigEndian(_data, 10);

    public int PixelSize => _data[14];

    public int EnergyFlag => _data[15];

    public int CompressionFlag => _data[16];

    public int DmPacNum => _data[17];

    /// <summary>
    /// Bytes from offset 20 up to, but not including, the last six.
    /// </summary>
    public byte[] Data => _data.Take(_data.Length - 6).Skip(20).ToArray();

    /// <summary>
    /// CRC over every stored byte, header included.
    /// </summary>
    public string Crc => Checksum.Crc32(Checksum.BytesToHexString(_data));

    public byte[] ToBytes()
    {
        var bytes = new List<byte>();

        bytes.AddRange(_start);
        bytes.AddRange(_data);
        bytes.AddRange(Checksum.HexStringToBytes(Crc));
        bytes.AddRange(_end);

        return bytes.ToArray();
    }
}

public class LinePayloadPacket
{
    private readonly byte[] _data;
    private readonly byte[] _end = { 0xFC, 0xFC };
    private readonly byte[] _start = { 0xBC, 0xBC };

    public LinePayloadPacket(byte[] data)
    {
        if (data[0] == 0xBC && data[1] == 0xBC)
        {
            _data = new byte[data.Length - 8];
            Array.Copy(data, 2, _data, 0, _data.Length);
        }
        else
        {
            _data = new byte[data.Length - 4];
            Array.Copy(data, 0, _data, 0, _data.Length);
        }
    }

    public byte Command => _data[0];

    public short LineId => ByteHandler.ToShortBigEndian(_data, 1);

    public byte PacketId => _data[3];

    public short Size => ByteHandler.ToShortBigEndian(_data, 4);

    /// <summary>
    /// Everything after the six-byte header of command, line id, packet id and size.
    /// </summary>
    public byte[] Pixels => _data.Skip(6).ToArray();

    public string Crc
    {
        // The hex string reproduces the stored array byte for byte, since short values formatted
        // with X4 give four two's-complement digits. The result therefore equals the CRC of the
        // whole array, as in LineHeaderPacket.
        get => Checksum.Crc32(
            Command.ToString("X2") + LineId.ToString("X4") + PacketId.ToString("X2") + Size.ToString("X4") +
            Checksum.BytesToHexString(Pixels)
        );
    }

    public byte[] ToBytes()
    {
        var bytes = new List<byte>();

        bytes.AddRange(_start);
        bytes.AddRange(_data);
        bytes.AddRange(Checksum.HexStringToBytes(Crc));
        bytes.AddRange(_end);

        return bytes.ToArray();
    }
}
