/*
 * Checks the byte layout that Header.Create writes: a one-byte stream type followed by
 * little-endian 64-bit and 32-bit fields. The last two fields are times relative to the line's
 * InTime and to the previous header's out time.
 */
using System.Buffers.Binary;
using Jallavia.Breeze.Runtime.Tcp;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Breeze.Runtime.Tests;

public class StreamHeaderTests
{
    [Fact]
    public void HeaderIsLittleEndianWithTimesRelativeToInAndPreviousOut()
    {
        var line = new PixelLineWithTimestamp(8, 0) { FrameNumber = 7, InTime = 1000, CameraProcessTime = 3, CameraDeltaToPreviousFrame = 4 };
        // LastOutTime is static state shared by every header, so it is reset to give the first
        // header a known delta of 0.
        Header.LastOutTime = 0;

        var first = Header.Create(StreamType.PredictionLines, line, 8, 1500).ToArray();
        var second = Header.Create(StreamType.PredictionLines, line, 8, 1700);

        Assert.Equal(Header.HeaderSize, first.Length);
        Assert.Equal((byte)StreamType.PredictionLines, first[0]);
        Assert.Equal(7, BinaryPrimitives.ReadInt64LittleEndian(first.AsSpan(1)));
        Assert.Equal(1000, BinaryPrimitives.ReadInt64LittleEndian(first.AsSpan(9)));
        Assert.Equal(16, BinaryPrimitives.ReadInt32LittleEndian(first.AsSpan(17)));
        Assert.Equal(8, BinaryPrimitives.ReadInt32LittleEndian(first.AsSpan(21)));
        Assert.Equal(3, BinaryPrimitives.ReadInt32LittleEndian(first.AsSpan(25)));
        Assert.Equal(4, BinaryPrimitives.ReadInt32LittleEndian(first.AsSpan(29)));
        // The out time 1500 minus InTime 1000 gives 500.
        Assert.Equal(500, BinaryPrimitives.ReadInt32LittleEndian(first.AsSpan(33)));
        Assert.Equal(0, BinaryPrimitives.ReadInt32LittleEndian(first.AsSpan(37)));
        // The second header's delta is 1700 - 1500, the first call's out time, which gives 200.
        Assert.Equal(200, BinaryPrimitives.ReadInt32LittleEndian(second.AsSpan(37)));
    }
}
