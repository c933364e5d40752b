/*
 * Streams captured pixel lines over UDP for the simulated camera. StartCapturing sizes a send
 * buffer and has CameraReader call SendPixelLine for each captured line. Each line goes out as a
 * 26-byte leader datagram, then one data datagram holding an 8-byte line header, the pixel data, a
 * 4-byte footer and FC FC. The header buffers are fields reused for every line, so calls to
 * SendPixelLine must not overlap.
 */
using NLog;
using Jallavia.Breeze.Api;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Runtime.ClientCamera.Udp;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;
using Jallavia.Hardware.Device.Util.MemoryManagement;

namespace Jallavia.Breeze.Runtime.DeeTee.ServerCamera;

public class DeeTeeStreamServer
{

    private readonly CameraReader _cameraReader = new();
    private readonly Camera _camera;
    private readonly Action<Exception> _errorEventHandler;
    private readonly Logger _logger = LogManager.GetCurrentClassLogger();
    private readonly byte[] _headerBuffer = new byte[26];
    private readonly byte[] _lineHeaderBuffer = new byte[8];
    private ManualResetEventSlim _captureStarted = new();

    private readonly UdpUser _udpUser;
    private readonly int _packetSize;
    private readonly int _lineSize;
    private byte[] _dataToSend;
    private uint _frameNumber;

    public DeeTeeStreamServer(string ipAddress, int port, Camera camera, Action<Exception> errorEventHandler, int packetSize)
    {
        _camera = camera;
        _errorEventHandler = errorEventHandler;
        _udpUser = new UdpUser(ipAddress, port);
        // Not connected: on one machine a connected socket fails once the client is not yet listening.
        _logger.Info($"Starting stream server to {ipAddress}:{port}");
        _packetSize = packetSize;
        // Bytes per line announced in the leader header, e.g. width 512 and DataSize 2 give 512 *
        // 2 * 2 = 2048.
        _lineSize = camera.ImageWidth * 2 * (int)_camera.DataSize;
    }

    public void SendPixelLine(PixelLineWithTimestamp pixelLine)
    {
        CreateLeaderHeader(_headerBuffer);
        _udpUser.Send(_headerBuffer);

        CreateLineHeader(_lineHeaderBuffer, 1);
        _dataToSend = ArrayHelper.Concat(_dataToSend,
        [
            _lineHeaderBuffer,
            pixelLine.PixelData.Data,
            new byte[4], //Footer
            [0xfc, 0xfc]
        ]);
        _udpUser.Send(_dataToSend);
    }

    /// <summary>
    /// Layout: bytes 0-1 BC BC, 2 type, 3-4 packet number 0, 5 zero, 6-7 offset 12, 8-11 frame
    /// number, 12-15 line size, 16-19 reserved, 20-23 checksum and 24-25 FC FC, which fills the
    /// 26-byte buffer. The stream client reads bytes 12-15 as the line size.
    /// </summary>
    public byte[] CreateLeaderHeader(byte[] header)
    {
        var pos = 0;
        header[pos++] = 0xBC; //Header
        header[pos++] = 0xBC; //Header
        header[pos++] = 0; //Data type(0 = Header, 1 = data)

        pos = header.ToBytesShortBigEndian(pos, 0); //LinePacket number, 0 used for header

        header[pos++] = 0; //Reserved

        pos = header.ToBytesShortBigEndian(pos, 12); //Offset to first data.
        pos = header.ToBytesIntBigEndian(pos, _frameNumber++);  //Frame number
        pos = header.ToBytesIntBigEndian(pos, (uint)_lineSize); //Line size, only valid in case of header

        //Reserved
        header[pos++] = 0;
        header[pos++] = 0;
        header[pos++] = 0;
        header[pos++] = 0;

        pos = header.ToBytesIntBigEndian(pos, 0); //Checksum

        //Footer
        header[pos++] = 0xfc;
        header[pos] = 0xfc;

        return header;
    }

    public byte[] CreateLineHeader(byte[] header, short lineId)
    {
        var pos = 0;
        header[pos++] = 0xBC; //Header
        header[pos++] = 0xBC; //Header
        header[pos++] = 0; //Data type(0 = Header, 1 = data)

        pos = header.ToBytesShortBigEndian(pos, lineId); //LinePacket number, 0 used for header

        // The client treats a nonzero byte 5 as a data packet, so this 1 is what marks the
        // datagram as line data.
        header[pos++] = 1; //Reserved

        // The client reads bytes 6-7 as the payload length, so the size announced here bounds how
        // much pixel data it appends.
        header.ToBytesShortBigEndian(pos, (short)_lineSize); //Offset to first data.

        return header;
    }

    public void Stop()
    {
        StopCapture();
        _udpUser.Dispose();
    }

    public void StartCapturing()
    {
        var sizeToSend = _camera.ImageWidth * _camera.ImageHeight * (int)_camera.DataSize;
        _dataToSend = new byte[_headerBuffer.Length + sizeToSend];
        ICamera camera = _camera;
        _cameraReader.CaptureLines(ref camera, -1, SendPixelLine, () =>
        {
        }, _errorEventHandler);
    }

    public void StopCapture()
    {
        _camera.StopCapture();
    }
}
