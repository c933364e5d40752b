/*
 * Command requests and their replies. Create builds an unframed array: a four-byte header (command
 * code, a flag byte in the ErrorId slot, DmId and payload length) plus an optional payload. The
 * typed overloads turn an int, short, byte or ASCII string into that payload. The Get methods
 * decode a reply's payload starting from its first byte.
 */
using System.Linq;
using System.Text;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Runtime.DeeTee.Packet;

public class CommandPacket : DeeTeePacket
{
    /// <summary>
    /// Members without an explicit value take the previous value plus one, e.g. OperationMode is
    /// 0x22 and DataSize is 0x66; reordering or inserting members changes the wire codes.
    /// </summary>
    public enum CommandType
    {
        BroadCast = 0x01,
        DefaultMainFlashParameters = 0x11,
        IntegrationTime = 0x20,
        NonContiniousIntegrationTime,
        OperationMode,
        NumberOfDms = 0x25,
        Streaming = 0x27,
        GainCorrection = 0x30,
        OffsetCorrection,
        BaselineCorrection,
        BaseLine = 0x35,
        PCDCorrection = 0x3B,
        PixelPosition,
        PixelBinning = 0x40,
        LineAveraging,
        OutputScale = 0x43,
        OffsetAveraging,
        ExternalLineTrigger = 0x51,
        LineTriggerDelay,
        ExternalFrameTrigger = 0x55,
        ParityCheckMode = 0x5A,
        HeartBeatInterval = 0x60,
        XGCUType,
        SerialNumber,
        ImageWidth = 0x64,
        ImageSize,
        DataSize,
        TestPatternStatus = 0x6A,
        DmTestMode,
        PixelsPerDm,
        CardType = 0x6E,
        LedLight = 0x75,
        PixelOrderMode = 0x7A,
        EnergyMode,
        ProductInformation = 0x7D,
        EthernetLed = 0x80,
        OffsetDelay = 0x8F,
        OffsetDelayMode,
        CameraLinkDataFormat,
    };

    public CommandPacket(byte[] data) : base(data)
    {
    }

    public CommandPacket(string data) : this(Checksum.HexStringToBytes(data))
    {
    }

    /// <summary>The error byte of a reply.</summary>
    public static class ErrorType
    {
        public const byte Ok = 0;
    }

    public static CommandPacket Create(CommandType commandType, byte[] data = null)
    {
        // A null array and an empty array both count as no payload.
        var size = data == null ? (byte)0 : (byte)data.Length;

        var headerRaw = new byte[4];
        headerRaw[0] = (byte)commandType;
        // The second header byte is 2 without a payload and 1 with one. It is never 0xBC, so the
        // base constructor always takes the unframed branch.
        headerRaw[1] = size == 0 ? (byte)0x2 : (byte)0x1;
        if (commandType == CommandType.DmTestMode)
        {
            // DmTestMode sets DmId to 0xFF; every other command leaves it at 0.
            headerRaw[2] = 0xFF;
        }

        if (size == 0)
        {
            return new CommandPacket(headerRaw);
        }

        headerRaw[3] = size;
        // e.g. IntegrationTime with data 00 00 03 E8 gives header 20 01 00 04 followed by those
        // four bytes.
        return new CommandPacket(headerRaw.Concat(data).ToArray());
    }

    public static CommandPacket Create(CommandType commandType, int data)
    {
        return Create(commandType, ByteHandler.ToBytesIntBigEndian(data));
    }

    public static CommandPacket Create(CommandType commandType, short data)
    {
        return Create(commandType, ByteHandler.ToBytesShortBigEndian(data));
    }

    public static CommandPacket Create(CommandType commandType, byte data)
    {
        return Create(commandType, [data]);
    }

    public static CommandPacket Create(CommandType commandType, string data)
    {
        // Strings are space-padded to at least 128 ASCII characters; GetString trims that padding
        // when reading a reply.
        return Create(commandType, Encoding.ASCII.GetBytes(data.PadRight(128)));
    }

    public int GetInt()
    {
        return ByteHandler.ToIntBigEndian(DataPayload, 0);
    }

    public int GetShort()
    {
        return ByteHandler.ToShortBigEndian(DataPayload, 0);
    }

    public string GetString()
    {
        return Encoding.ASCII.GetString(DataPayload).Trim();
    }

    public byte GetByte()
    {
        // Reads a single-byte reply; an empty payload throws.
        return DataPayload[0];
    }
}
