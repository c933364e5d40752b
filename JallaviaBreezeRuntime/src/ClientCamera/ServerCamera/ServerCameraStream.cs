/*
 * Turns captured camera lines into framed packets and publishes them, either over UDP to the
 * configured group or host, or into a memory-mapped file. StartCapturing sizes the send buffer and
 * hands MulticastRawPixelLine to the camera reader as its per-line callback. Each line becomes a
 * 35-byte header, fixed metadata, the line's pixels and two timestamps. The output is chosen per
 * line: once a file name is set, lines go to the file instead of UDP.
 */
using System;
using Jallavia.Breeze.Api;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Runtime.ClientCamera.Udp;
using Jallavia.Breeze.Runtime.Devices.Cameras.Mmf;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Util;
using Jallavia.Hardware.Device.Util.MemoryManagement;

namespace Jallavia.Breeze.Runtime.ClientCamera.ServerCamera;

public class ServerCameraStream : IDisposable {
    private readonly Camera _camera;
    private readonly Action<Exception> _errorEventHandler;
    private readonly UdpServer? _udpServer;
    private readonly int _packetSize;
    private readonly NLog.Logger _logger = NLog.LogManager.GetCurrentClassLogger();
    /// <summary>
    /// Two big-endian uints, 8 bytes, rewritten for every line.
    /// </summary>
    private readonly byte[] _timeStamps = new byte[sizeof(uint) * NumberOfTimeStamps];
    /// <summary>
    /// 35 bytes: seven 4-byte fields (28), one count byte (29) and three 2-byte checksum slots
    /// (35), matching what CreateHeader writes.
    /// </summary>
    private readonly byte[] _headerBuffer = new byte[35];
    private readonly byte[] _metaData;
    private byte[] _dataToSend = null!;
    private int _frameNumber;
    private string? _useMemoryMappedFile;
    private MmfServer? _mmfServer;
    private readonly CameraReader _cameraReader = new();

    public ServerCameraStream(int port, string address, Camera camera, Action<Exception> errorEventHandler, int packetSize) {
        _camera = camera;
        _errorEventHandler = errorEventHandler;
        _udpServer = UdpServer.MulticastAddress(port, address);
        _udpServer.JoinMultiAndConnect(packetSize);
        _logger.Info($"Starting stream server on {_udpServer.EndPoint}");
        _packetSize = packetSize;
        // Two ints in platform byte order, 8 bytes, identical for every line.
        _metaData = ArrayHelper.Concat(BitConverter.GetBytes(10), BitConverter.GetBytes(20));
    }

    private const int NumberOfTimeStamps = 2;

    public void UseMemoryMappedFile(string file) {
        _useMemoryMappedFile = file;
    }

    public void MulticastRawPixelLine(PixelLineWithTimestamp pixelLine) {
        // The frame counter advances per line, not per image. The header carries the camera's
        // image dimensions, while its data length is this line's length.
        CreateHeader(_headerBuffer, _frameNumber++, _camera.ImageWidth, _camera.ImageHeight, (int)_camera.DataSize, _metaData,
            pixelLine.PixelData.Data, NumberOfTimeStamps);

        ByteHandler.ToBytesIntBigEndian(_timeStamps, 0, 1000000);
        // 1000/FrameRate scaled by a million: at 100 frames per second this gives 10 × 1,000,000 =
        // 10,000,000.
        ByteHandler.ToBytesIntBigEndian(_timeStamps, 4, (uint)(1000d / _camera.FrameRate * 1000000));

        _dataToSend =
            ArrayHelper.Concat(_dataToSend,
                new[] {
                    _headerBuffer, _metaData, pixelLine.PixelData.Data, _timeStamps });

        if (_useMemoryMappedFile != null) {
            // The mapping is created on the first line, sized to that packet's length, and later
            // lines reuse it.
            _mmfServer ??= new MmfServer(_useMemoryMappedFile, 0, _dataToSend.Length, 10, true);
            _mmfServer.Send(_dataToSend);
        } else {
            _udpServer?.MulticastData(_dataToSend, _packetSize);
        }
    }

    /// <summary>
    /// Writes big-endian fields in order (start sequence, frame, width, height, data size, metadata
    /// and data lengths), then the count byte and three checksums. It returns the buffer it was
    /// given.
    /// </summary>
    public static byte[] CreateHeader(byte[] header, int frameNumber, int imageWidth, int imageHeight, int dataSize, byte[] metaData,
        byte[] data, byte numberOfTimeStamps) {
        int arrayPos = 0;
        arrayPos = ByteHandler.ToBytesIntBigEndian(header, arrayPos, (uint)StreamClient.StartSequence);
        arrayPos = ByteHandler.ToBytesIntBigEndian(header, arrayPos, (uint)frameNumber);
        arrayPos = ByteHandler.ToBytesIntBigEndian(header, arrayPos, (uint)imageWidth);
        arrayPos = ByteHandler.ToBytesIntBigEndian(header, arrayPos, (uint)imageHeight);
        arrayPos = ByteHandler.ToBytesIntBigEndian(header, arrayPos, (uint)dataSize);
        arrayPos = ByteHandler.ToBytesIntBigEndian(header, arrayPos, (uint)metaData.Length);
        arrayPos = ByteHandler.ToBytesIntBigEndian(header, arrayPos, (uint)data.Length);
        header[arrayPos++] = numberOfTimeStamps;

        arrayPos = ByteHandler.ToBytesShortBigEndian(header, arrayPos, CheckSum(metaData));
        arrayPos = ByteHandler.ToBytesShortBigEndian(header, arrayPos, CheckSum(data));
        ByteHandler.ToBytesShortBigEndian(header, arrayPos, CheckSum(header));
        return header;
    }

    private static short CheckSum(byte[] data) {
        return 0;
    }

    public void Stop() {
        StopCapture();
        _mmfServer?.Stop();
    }

    public void StartCapturing() {
        // Example: 640×480 at DataSize 2 is 614,400 bytes; adding 35 header, 8 metadata and 8
        // timestamp bytes gives 614,451.
        int imageSizeInBytes = _camera.ImageWidth * _camera.ImageHeight * (int)_camera.DataSize;
        _dataToSend = new byte[_headerBuffer.Length + _metaData.Length + imageSizeInBytes + _timeStamps.Length];
        // A readonly field cannot be passed by ref here, so the reference is copied to a local
        // first.
        ICamera camera = _camera;
        _cameraReader.CaptureLines(ref camera, onLineReceived: MulticastRawPixelLine, onCaptureFinished: () => { },
            onError: _errorEventHandler);
    }

    public void StopCapture() {
        _camera.StopCapture();
    }

    public void Dispose() {
        _udpServer?.Dispose();
    }
}
