/*
 * Heartbeat packet with command 0xFF and a 12-byte payload of six big-endian 16-bit readings. Each
 * property scales its raw value by fixed factors on read and applies the inverse on write. The
 * write floors the result, so a value written and read back can come out slightly lower.
 */
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Runtime.DeeTee.Packet;

public class HeartbeatPacket : DeeTeePacket
{
    public float V1
    {
        get => ByteHandler.ToShortBigEndian(DataPayload, 0) * 2.048f / 2047 * 24 / 1.5f;
        set
        {
            var raw = (short)MathF.Floor((value * 1.5f / 24 * 2047) / 2.048f);
            ByteHandler.ToBytesShortBigEndian(DataPayload, 0, raw);
        }
    }

    public float V2
    {
        get => ByteHandler.ToShortBigEndian(DataPayload, 2) * 2.048f / 2047 * 2;
        set
        {
            var raw = (short)MathF.Floor((value / 2 * 2047) / 2.048f);
            ByteHandler.ToBytesShortBigEndian(DataPayload, 2, raw);
        }
    }

    public float V3
    {
        get => ByteHandler.ToShortBigEndian(DataPayload, 4) * 2.048f / 2047 * 2;
        set
        {
            var raw = (short)MathF.Floor((value / 2 * 2047) / 2.048f);
            ByteHandler.ToBytesShortBigEndian(DataPayload, 4, raw);
        }
    }

    public float V4
    {
        get => ByteHandler.ToShortBigEndian(DataPayload, 6) * 2.048f / 2047;
        set
        {
            // e.g. 1.0 gives floor(2047 / 2.048) = 999, which reads back as 999 * 2.048 / 2047 ≈
            // 0.9995.
            var raw = (short)MathF.Floor((value * 2047) / 2.048f);
            ByteHandler.ToBytesShortBigEndian(DataPayload, 6, raw);
        }
    }

    public float Temperature
    {
        get => ByteHandler.ToShortBigEndian(DataPayload, 8) * 0.125f;
        set
        {
            // Works in steps of 0.125: 25.3 becomes floor(202.4) = 202 and reads back as 25.25.
            var raw = (short)Math.Floor(value * 8);
            ByteHandler.ToBytesShortBigEndian(DataPayload, 8, raw);
        }
    }

    public double Humidity
    {
        get => (ushort)ByteHandler.ToShortBigEndian(DataPayload, 10) * 125 / 65536 * 0.94;
        set
        {
            // Casting through ushort and back, unchecked, keeps the bit pattern of raw values
            // above 32767; the getter reads them as ushort for the same reason.
            var raw = unchecked((short)(ushort)Math.Floor(value / 0.94 * 524));
            ByteHandler.ToBytesShortBigEndian(DataPayload, 10, raw);
        }
    }

    /// <summary>
    /// base(12) allocates the zeroed payload that the setters below write into.
    /// </summary>
    public HeartbeatPacket(float v1, float v2, float v3, float v4, float temp, float humidity) : base(12)
    {
        Command = 0xFF;
        ErrorId = 0;
        DmId = 0;
        V1 = v1;
        V2 = v2;
        V3 = v3;
        V4 = v4;
        Temperature = temp;
        Humidity = humidity;
    }

    public HeartbeatPacket(string data) : this(Checksum.HexStringToBytes(data))
    {
    }

    /// <summary>
    /// The properties index up to byte 11 of the payload, so a parsed packet with fewer than 12
    /// payload bytes throws when they are read.
    /// </summary>
    public HeartbeatPacket(byte[] data) : base(data)
    {
    }
}
