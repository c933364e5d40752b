/*
 * Writes lines into the ring that the client reads, where each slot holds an 8-byte index, then a
 * header, then data. A send first zeroes the slot's index, writes the payload, and writes the real
 * index last; the client waits for an exact index, so it never takes a half-written line. After
 * each send the server blocks until the client's acknowledged index shows that the next slot is
 * free.
 */
using System.IO.MemoryMappedFiles;
using Jallavia.Breeze.Runtime.Tcp;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Diagnostic;
using Jallavia.Hardware.Device.Util;

namespace Jallavia.Breeze.Runtime.Devices.Cameras.Mmf;

public class MmfServer : MmfBase
{
    private readonly int _bufferLines;
    private readonly int _lineSize;
    private readonly byte[] _emptyLongData = new byte[8];
    private long _sendIndex;

    private int _line;
    private readonly FileStream _fs;

    public MmfServer(string dataFile, int headerSize, int dataSize, int bufferLines, bool openExisting) : base(dataFile)
    {
        _bufferLines = bufferLines;

        _lineSize = headerSize + dataSize + 8; // 8 is to determine if line has been received by client

        _sendIndex = _bufferLines;

        Logger.Info("Waiting for response file " + ResponseFile);
        // The client creates the response file, so the server waits for it before creating the
        // data file that the client is waiting on.
        MmfResponse = TryOpenFile(ResponseFile,
            "client response", 8, openExisting, out _fs);

        ResponseAccessor = MmfResponse.CreateViewAccessor(0, 8, MemoryMappedFileAccess.Read);

        // The file size is line size times lines; with 25, 1020000 and 10 that is 1020033 * 10 =
        // 10200330 bytes.
        SetFileLength(dataFile, _lineSize * _bufferLines);
        MmfData = MemoryMappedFile.CreateFromFile(dataFile, FileMode.Open, OperatingSystem.IsWindows() ? dataFile : null,
            _lineSize * _bufferLines,
            MemoryMappedFileAccess.ReadWrite);

        Logger.Info($"Created memory mapped file {dataFile}, line size: {_lineSize}, buffer lines: {_bufferLines}");

        DataStream = MmfData.CreateViewStream();
    }

    public void Send(PixelLineWithTimestamp pixelLine)
    {
        byte[] header = Header.Create(StreamType.RawPixelLine, pixelLine, pixelLine.PixelData.DataSize,
            PrecisionTime.UtcTicks);
        Send(header, pixelLine.PixelData);
    }

    private void PreSend()
    {
        // Write empty header, then caller adds header and data and calls PostSend
        int linePos = _line * _lineSize;
        DataStream.Seek(linePos, SeekOrigin.Begin);
        DataStream.Write(_emptyLongData, 0, _emptyLongData.Length);
    }

    /// <summary>
    /// The header length plus DataSize must fit in the headerSize plus dataSize set in the
    /// constructor, because the slot holds no more.
    /// </summary>
    public void Send(byte[] header, DataBuffer dataBuffer)
    {
        PreSend();
        DataStream.Write(header, 0, header.Length);
        DataStream.Write(dataBuffer.Data, dataBuffer.DataStart, dataBuffer.DataSize);
        PostSend();
    }

    public void Send(byte[] data)
    {
        PreSend();
        DataStream.Write(data, 0, data.Length);
        PostSend();
    }

    private void PostSend()
    {
        DataStream.Seek(_line * _lineSize, SeekOrigin.Begin);
        DataStream.Write(BitConverter.GetBytes(_sendIndex), 0, 8);

        if (++_line == _bufferLines)
            _line = 0;

        // Keeps the rule that a slot is rewritten only after the client has acknowledged its
        // previous line. With 10 lines, index 10 just sent and a fresh counter of 0, 10 - 0 < 10
        // fails, so the server waits until the client acknowledges 10.
        ThreadUtil.AwaitOrThrow(
            () => _sendIndex - ResponseAccessor.ReadInt64(0) < _bufferLines,
            SleepInterval, new Time.Seconds(500),
            "Timeout waiting for client to read frames");

        _sendIndex++;
    }

    public override void Stop()
    {
        base.Stop();
        TryDelete(DataFile);
        // The response file stream is closed before its file is deleted, since an open handle can
        // stop the deletion.
        _fs?.Close();
        TryDelete(ResponseFile);
    }

    private static void TryDelete(string file)
    {
        for (int i = 0; i < 25; i++)
        {
            if (File.Exists(file))
            {
                try
                {
                    File.Delete(file);
                    Logger.Info("Deleted file: " + file);
                    return;
                }
                catch (Exception e)
                {
                    Logger.Warn("Cannot delete file " + file + ": " + e.Message);
                }
            }

            Thread.Sleep(200);
        }

        throw new Exception("Timeout trying to delete file: " + file);
    }
}
