/*
 * Builds the fixed 41-byte little-endian header placed before each stream payload. It holds a
 * one-byte stream type, the frame number and input time as 64-bit values, then six 32-bit fields.
 * Every call writes into and returns the same static array and updates the static LastOutTime. The
 * result is therefore valid only until the next call, and the out-time delta is measured across
 * all streams.
 */
using System.Buffers.Binary;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Runtime.Tcp;

public class Header
{
    /// <summary>
    /// 1 + 8 + 8 + 6 × 4 = 41 bytes.
    /// </summary>
    public const int HeaderSize = 41; // Size of all data concatenated below
    private static readonly byte[] Value = new byte[HeaderSize];
    public static long LastOutTime = 0;

    const int MetaDataSize = 16;

    public static byte[] Create(StreamType streamType, PixelLineWithTimestamp pixelLine, int dataSize, long outTime)
    {
        // Example: outTime 1500 and InTime 1200 give 300; if the previous call had outTime 1400,
        // thisOutTime is 100. It is 0 while LastOutTime is still 0.
        var valueInTime = (int)(outTime - pixelLine.InTime);
        var thisOutTime = (int)(LastOutTime > 0 ? outTime - LastOutTime : 0);
        var span = Value.AsSpan();
        span[0] = (byte)streamType;
        BinaryPrimitives.WriteInt64LittleEndian(span.Slice(1), pixelLine.FrameNumber);
        BinaryPrimitives.WriteInt64LittleEndian(span.Slice(9), pixelLine.InTime);
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(17), MetaDataSize);
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(21), dataSize);
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(25), pixelLine.CameraProcessTime);
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(29), pixelLine.CameraDeltaToPreviousFrame);
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(33), valueInTime);
        BinaryPrimitives.WriteInt32LittleEndian(span.Slice(37), thisOutTime);
        LastOutTime = outTime;
        return Value;
    }
}
