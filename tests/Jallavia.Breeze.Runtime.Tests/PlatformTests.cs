using System.Buffers.Binary;
using Jallavia.Breeze.Runtime.Devices.Cameras.Mmf;
using Jallavia.Breeze.Runtime.Tcp;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Jallavia;

namespace Jallavia.Breeze.Runtime.Tests;

public class PlatformTests
{
    // The built Tcp stream server only records the MmfStart path (frames still go to the socket), so
    // the ring it would feed is driven directly: the writer as AbstractConnectedClient.SendToMemoryMappedFile
    // (false) or ServerCameraStream (true) opens it, the reader as MmfReaderClient does.
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void LinesPassThroughTheFileRingInOrderAcrossItsWrap(bool writerAttachesToReaderMap)
    {
        var file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mem");
        var reader = Task.Run(() => new MmfClient(file, Header.HeaderSize, 4, 10));
        var writer = new MmfServer(file, Header.HeaderSize, 4, 10, writerAttachesToReaderMap);
        var client = reader.Result;

        // 12 lines through a 10-line ring: the writer must wait for acknowledgements, not overwrite.
        var sending = Task.Run(() =>
        {
            for (byte i = 0; i < 12; i++)
                writer.Send(new PixelLineWithTimestamp(new DataBuffer([i, 1, 2, 3]), 0, 100 + i));
        });
        var header = new byte[Header.HeaderSize];
        var data = new byte[4];
        for (byte i = 0; i < 12; i++)
        {
            client.Receive(header, data);
            Assert.Equal(100 + i, BinaryPrimitives.ReadInt64LittleEndian(header.AsSpan(1)));
            Assert.Equal(new byte[] { i, 1, 2, 3 }, data);
        }
        sending.Wait();

        // The ring lives in the file itself: slot 1 now holds the 12th line (index 21).
        var lineSize = 8 + Header.HeaderSize + 4;
        var bytes = File.ReadAllBytes(file);
        Assert.Equal(10 * lineSize, bytes.Length);
        Assert.Equal(21, BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(lineSize)));
        Assert.Equal(111, BinaryPrimitives.ReadInt64LittleEndian(bytes.AsSpan(lineSize + 8 + 1)));
        Assert.Equal(11, bytes[lineSize + 8 + Header.HeaderSize]);

        client.Stop();
        writer.Stop();
        Assert.False(File.Exists(file));
        Assert.False(File.Exists(MmfBase.GetResponseFile(file)));
    }

    [Fact]
    public void UsbCameraDiscoveryListsNothingWhereWmiIsMissing()
    {
        if (OperatingSystem.IsWindows())
            return;
        Assert.Empty(RgbUsbCamera.GetAvailableDevices(null!));
    }
}
