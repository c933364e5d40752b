/*
 * Sends raw frames over a TCP connection that the constructor opens, in the record format
 * DataServerCamera reads: a four-byte big-endian frame number followed by the frame's pixel data
 * in row-major order. Send logs failures as warnings instead of throwing, so the caller sees a
 * dropped connection only in the log.
 */
using System;
using System.Net.Sockets;
using Jallavia.Breeze.Api.Frames;
using NLog;

namespace Jallavia.Breeze.Runtime.DataCamera;

public class DataClient : IDisposable
{
    readonly TcpClient _client;
    readonly Logger _logger = LogManager.GetCurrentClassLogger();
    private bool _isDisposed;

    public DataClient(string serverAddress, int port)
    {
        _client = new TcpClient();
        // Connects synchronously, so an unreachable server makes the constructor throw.
        _client.Connect(serverAddress, port);
    }

    /// <summary>
    /// Sends the specified raw frame.
    /// </summary>
    /// <param name="frame">The raw frame to send.</param>
    /// <param name="frameNumber"></param>
    public void Send(RawFrame frame, uint frameNumber)
    {
        try
        {
            // Element count times the integer value of DataType, plus the four-byte prefix; e.g.
            // FrameSize 1024 with a DataType value of 2 gives 2052 bytes.
            var byteData = new byte[frame.FrameSize * (int)frame.DataType + 4];
            var frameBytes = BitConverter.GetBytes(frameNumber);
            // Forces network order, so frame number 1 goes out as 00 00 00 01 on every host.
            if (BitConverter.IsLittleEndian) Array.Reverse(frameBytes);
            Buffer.BlockCopy(frameBytes, 0, byteData, 0, 4);
            frame.WriteToBufferInRowMajorFormat(byteData, 0, 4, byteData.Length - 4);
            var stream = _client.GetStream();
            stream.Write(byteData, 0, byteData.Length);
            stream.Flush();
        }
        catch (Exception e)
        {
            _logger.Warn(e);
        }
    }

    protected virtual void Dispose(bool disposing)
    {
        if (!_isDisposed)
        {
            if (disposing)
            {
                _client.Dispose();
            }

            _isDisposed = true;
        }
    }

    /// <inheritdoc />
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
