/*
 * Base for the framed packet format: BC BC start, a four-byte header (command, error id, DM id,
 * size), the payload, a four-byte CRC and an FC FC end. The constructor accepts either framed
 * arrays or bare header-plus-payload arrays. ToBytes always emits the framed form with a freshly
 * computed CRC, so changes to the header or payload show up without updating any stored checksum.
 */
using System.Linq;

namespace Jallavia.Breeze.Runtime.DeeTee.Packet;

public abstract class DeeTeePacket
{
    private readonly byte[] _end = { 0xFC, 0xFC };
    private readonly byte[] _start = { 0xBC, 0xBC };
    public byte[] DataHeader { get; private set; } = new byte[4];

    public byte[] DataPayload { get; private set; } = [];

    protected DeeTeePacket(byte[] data)
    {
        if (data == null)
        {
            throw new ArgumentException();
        }

        // An array is treated as framed only if it both starts with BC BC and ends with FC FC;
        // anything else is read as header plus payload with no CRC. An array too short for its
        // layout throws.
        if (data[0] != 0xBC || data[1] != 0xBC || data[data.Length - 1] != 0xFC || data[data.Length - 2] != 0xFC)
        {
            Buffer.BlockCopy(data, 0, DataHeader, 0, 4);
            DataPayload = new byte[data.Length - 4];
            Buffer.BlockCopy(data, 4, DataPayload, 0, DataPayload.Length);
        }

        else
        {
            Buffer.BlockCopy(data, 2, DataHeader, 0, 4);
            // Twelve framing bytes are removed: 2 start, 4 header, 4 CRC and 2 end. The incoming
            // CRC is discarded, not checked.
            DataPayload = new byte[data.Length - 12];
            Buffer.BlockCopy(data, 6, DataPayload, 0, DataPayload.Length);
        }
    }

    protected DeeTeePacket(byte payloadSize)
    {
        DataHeader = new byte[] { 0, 0, 0, payloadSize };
        DataPayload = new byte[payloadSize];
    }

    protected void SetRawData(byte[] head, byte[] data)
    {
        DataHeader = head;
        DataPayload = data;
    }

    public byte[] ToBytes()
    {
        return _start.Concat(DataHeader).Concat(DataPayload).Concat(Checksum.HexStringToBytes(Crc)).Concat(_end)
            .ToArray();
    }

    public byte Command
    {
        get => DataHeader[0];
        set => DataHeader[0] = value;
    }

    public byte ErrorId
    {
        get => DataHeader[1];
        set => DataHeader[1] = value;
    }

    public byte DmId
    {
        get => DataHeader[2];
        set => DataHeader[2] = value;
    }

    /// <summary>
    /// Read from the header byte, not from DataPayload.Length, so the two can disagree.
    /// </summary>
    public int Size => DataHeader[3];

    public string Data => Checksum.BytesToHexString(DataPayload);

    public string Start => Checksum.BytesToHexString(_start);

    public string End => Checksum.BytesToHexString(_end);

    /// <summary>
    /// Covers the four header bytes followed by the payload.
    /// </summary>
    public virtual string Crc => Checksum.Crc32(
        Command.ToString("X2") + ErrorId.ToString("X2") + DmId.ToString("X2") + Size.ToString("X2") +
        Checksum.BytesToHexString(DataPayload)
    );


    public override string ToString()
    {
        return Checksum.BytesToHexString(ToBytes());
    }

    /// <summary>
    /// Clears ErrorId and DmId and leaves the command and size untouched.
    /// </summary>
    public void SetHeaderForAck()
    {
        DataHeader[1] = 0;
        DataHeader[2] = 0;
    }


    protected DeeTeePacket(string data) : this(Checksum.HexStringToBytes(data))
    {
    }
}
