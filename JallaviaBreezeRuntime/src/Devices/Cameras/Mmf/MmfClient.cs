/*
 * Reads lines from the ring in order. It polls the 8-byte index at the start of its current slot
 * until the index equals the expected one, reads the header and data straight after it, then
 * writes that index to the response counter so the server can reuse the slot. Receive must keep
 * this order, because ReceiveData relies on the stream position that ReceiveNewLine leaves.
 */
using System.IO.MemoryMappedFiles;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Runtime.Devices.Cameras.Mmf;

public class MmfClient : MmfBase
{
    private readonly int _bufferLines;
    private readonly int _lineSize;
    private readonly byte[] _responseData = new byte[8];
    private long _recieveIndex;

    private int _line;

    public MmfClient(string dataFile, int headerSize, int dataSize, int bufferLines) : base(dataFile)
    {
        _bufferLines = bufferLines;

        MmfResponse = MemoryMappedFile.CreateFromFile(ResponseFile, FileMode.OpenOrCreate,
            OperatingSystem.IsWindows() ? ResponseFile : null,
            8,
            MemoryMappedFileAccess.ReadWrite);
        ResponseAccessor = MmfResponse.CreateViewAccessor(0, 8, MemoryMappedFileAccess.ReadWrite);

        _lineSize = headerSize + dataSize + 8; // 8 is to determine if line has been received by client
        // Starts at bufferLines, as the server's send index does; if the two differ, the first
        // wait times out after 5 s.
        _recieveIndex = _bufferLines;
        MmfData = TryOpenFile(dataFile, "server data", _lineSize * _bufferLines, true, out _);
        DataStream = MmfData.CreateViewStream();
    }

    public void Receive(byte[] header, byte[] data)
    {
        ReceiveNewLine();
        ReceiveData(header, 0, header.Length);
        ReceiveData(data, 0, data.Length);
        ReceivedLine();
    }

    public void ReceiveNewLine()
    {
        int linePos = _line * _lineSize;

        ThreadUtil.AwaitOrThrow(delegate
        {
            DataStream.Seek(linePos, SeekOrigin.Begin);
            DataStream.Read(_responseData);
            return BitConverter.ToInt64(_responseData) == _recieveIndex;
        }, SleepInterval, new Time.Seconds(5), $"Timeout waiting for frame index: {_recieveIndex}");
    }

    public int ReceiveData(byte[] data, int offset, int size) => DataStream.Read(data, offset, size);

    public void ReceivedLine()
    {
        ResponseAccessor.Write(0, _recieveIndex++);

        // Wraps the slot: with 10 lines, slot 9 is followed by slot 0 while the index keeps
        // rising.
        if (++_line == _bufferLines)
            _line = 0;
    }
}
