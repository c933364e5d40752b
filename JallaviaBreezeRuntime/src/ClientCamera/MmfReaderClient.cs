/*
 * Data reader that takes pixel lines from a memory-mapped file through MmfClient. It decodes a
 * fixed 35-byte big-endian header and copies the payload that follows into the pixel line.
 */
using System;
using Jallavia.Breeze.Runtime.Devices.Cameras.Mmf;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Diagnostic;

namespace Jallavia.Breeze.Runtime.ClientCamera;

public class MmfReaderClient : DataReaderClient
{
    private readonly string _file;
    private MmfClient? _mmfClient;

    private readonly byte[] _dataBuffer;

    public MmfReaderClient(string file, int dataSize, int bufferSize, Camera camera) : base(bufferSize, dataSize,
        camera)
    {
        _file = file;
        // Sized for the header, the largest allowed metadata and the data; this is also the line
        // size of the ring shared with the camera.
        _dataBuffer = new byte[dataSize + HeaderSize + MaxMetaDataSize];
    }

    /// <summary>
    /// Example: dataSize 4096 gives a 4181-byte line and a 4189-byte read buffer.
    /// </summary>
    protected override int MaxPacketSize()
    {
        // The read buffer also holds the largest allowed number of timestamps after the line.
        return _dataBuffer.Length + MaxNumberOfTimeStamps * 4;
    }

    protected override bool Handle(PixelLineWithTimestamp pixelLine, byte[] received, int size)
    {
        // Header fields: frame number at byte 4, metadata length at 20, data length at 24 and
        // timestamp count in byte 28; the payload starts at byte 35.
        pixelLine.InTime = PrecisionTime.UtcTicks;
        pixelLine.FrameNumber = ToIntBigEndian(received, 4);
        var metaDataBytes = ToIntBigEndian(received, 20);
        if (metaDataBytes > MaxMetaDataSize)
            throw new Exception($"Meta data size {metaDataBytes} exceeds maximum allocated size of {MaxMetaDataSize}");
        var dataBytes = ToIntBigEndian(received, 24);
        var numberOfTimeStamps = received[28];
        if (numberOfTimeStamps > MaxNumberOfTimeStamps)
            throw new Exception(
                $"Timestamp number {numberOfTimeStamps} exceeds maximum allowed timestamps of {MaxNumberOfTimeStamps}");
        // Metadata precedes the pixel data, so DataStart points past it; for example, 10 bytes of
        // metadata, 4096 of data and 2 timestamps copy 4114 bytes from offset 35.
        pixelLine.PixelData.DataStart = metaDataBytes;
        pixelLine.PixelData.Append(received, HeaderSize,
            (metaDataBytes + dataBytes + numberOfTimeStamps * 4));
        return true;
    }

    private static int ToIntBigEndian(byte[] data, int pos)
    {
        // Most significant byte first: 00 00 01 00 gives 256.
        return data[pos] << 24 | data[pos + 1] << 16 | data[pos + 2] << 8 | data[pos + 3];
    }

    protected override void OnServerConnect()
    {
        _mmfClient = new MmfClient(_file, 0, _dataBuffer.Length, 10);
    }

    protected override int Receive(byte[] buffer, int offset, int size)
    {
        try
        {
            // Each call claims one line, copies it and then marks it received, in that order; a
            // disposed MmfClient counts as zero bytes read, so the reader loop keeps polling.
            _mmfClient!.ReceiveNewLine();
            var read = _mmfClient.ReceiveData(buffer, offset, size);
            _mmfClient.ReceivedLine();
            return read;
        }
        catch (ObjectDisposedException)
        {
            //No Connection
            return 0;
        }
    }


    protected override void OnServerStop()
    {
        // Relies on OnServerConnect having run on the reader thread, since that is where the
        // client is created.
        _mmfClient!.Stop();
    }
}
