/*
 * Acts as a camera whose frames are pushed to it over TCP instead of being captured. Initialize
 * sizes one shared frame buffer from the arguments, starts a listener thread and blocks until that
 * thread reports whether the listener started or failed. The thread accepts clients and hands each
 * one to HandleClient. HandleClient reads fixed-size records (a four-byte big-endian frame number,
 * then one frame of pixel data, as DataClient sends them). When a callback is set, it copies each
 * frame into the buffer and passes it to OnFrameCallback. Dispose stops the listener, which ends
 * the accept loop, and then waits for the thread.
 */
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Text.Encodings.Web;
using NLog;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Util;
using Jallavia.Hardware.Device;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Diagnostic;


namespace Jallavia.Breeze.Runtime.DataCamera;

public class DataServerCamera : Camera, ICameraDevice
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
    private bool _isDisposed;
    private DataBuffer _buffer;
    private string _wavelength;
    private int _width;
    private int _height;
    private float _maxSignal;
    private TcpListener _listener;
    private Thread _serverThread;
    private bool _isRunning;
    private int _frameSize;
    private DataSize _dataSize;
    private CameraCaptureType _captureType;
    private int _imageLines;
    private Exception _startException;
    private readonly ManualResetEventSlim _serverStartedEvent = new ManualResetEventSlim(false);

    public DataServerCamera(IRuntime runtime) : base(runtime)
    {
        // Frames reach the callback only from HandleClient; the capture hooks below do nothing.
        CameraPushesFrames = true;
    }

    public override int ImageWidth => _width;

    public override int ImageHeight => _height;

    public override string Wavelengths => _wavelength;

    public override float MaxSignal => _maxSignal;

    /// <summary>
    /// Never assigned, so it always reads 0.
    /// </summary>
    public override float Temperature { get; }

    public override DataSize DataSize => _dataSize;

    public override Interleave Interleave => Interleave.BIL;

    public override string GetName => "ServerCamera";

    public override string GetCameraType => "Server";

    public override bool Shutter => false;

    public override int ImageLines => _imageLines;

    /// <summary>
    /// Reports a single "Server" device whatever the arguments are.
    /// </summary>
    public static CameraTypeItem[] GetAvailableDevices(CommandArgs args)
    {
        return new[] { new CameraTypeItem("Server") };
    }

    public override CameraCaptureType Type => _captureType;

    public override float IntegrationTime { get; set; } = 1000f;

    public override float FrameRate { get; set; } = 100f;

    public override bool HasReference => false;

    public override void OpenShutter()
    {
    }

    public override void CloseShutter()
    {
    }

    public override void Initialize(CommandArgs arguments)
    {
        // Port, Width, Height and Wavelength are required; a missing one throws here, before any
        // listener exists.
        var port = arguments.GetValueOrThrowException<int>("Port");
        _width = arguments.GetValueOrThrowException<int>("Width");
        _height = arguments.GetValueOrThrowException<int>("Height");
        _maxSignal = arguments.GetValueFloat("MaxSignal", 1f);
        _wavelength = arguments.GetValueOrThrowException("Wavelength");
        // An unknown DataSize name makes Enum.Parse throw.
        _dataSize = Enum.Parse<DataSize>(arguments.GetValue("DataSize", "Float"));
        _captureType = EnumUtil.ToEnum(arguments.GetValue("CaptureType"), CameraCaptureType.Line);
        _imageLines = arguments.GetValue("Frames", 1);
        // Bytes per frame; e.g. 640 x 1 with a DataSize value of 4 gives 2560.
        _buffer = new DataBuffer(_width * _height * (int)DataSize, 0);
        // Each record on the wire carries the four-byte frame number in front, so 2564 in that
        // example.
        _frameSize = _buffer.DataSize + 4;
        // All interfaces unless HostIp names one (tests and local runs use 127.0.0.1).
        _listener = new TcpListener(IPAddress.Parse(arguments.GetValue("HostIp", IPAddress.Any.ToString())), port);
        _serverThread = new Thread(ServerLoop);
        _serverThread.Start();
        // Blocks until ServerLoop has either started the listener or stored its exception.
        // _startException is written before the event is set, so the check below sees it.
        _serverStartedEvent.Wait();
        if (_startException != null)
        {
            throw new CodedException(CodedMessage.CameraErrorCode, $"Listener could not be started: {_startException.Message}");
        }
    }

    /// <summary>
    /// Runs on _serverThread and accepts clients until _isRunning is cleared. The finally block
    /// stops the listener however the loop ends.
    /// </summary>
    private void ServerLoop()
    {
        try
        {
            _listener.Start();
        }
        catch (Exception e)
        {
            _startException = e;
            _serverStartedEvent.Set();
            return;
        }
        _isRunning = true;
        Logger.Info("Started. Waiting for connection...");
        _serverStartedEvent.Set();
        try
        {
            while (_isRunning)
            {
                try
                {
                    var client = _listener.AcceptTcpClient();
                    Logger.Info("Client connected.");
                    // Each client runs on its own task; access to the shared frame buffer is
                    // serialized.
                    Task.Run(() => HandleClient(client));
                }
                catch (SocketException e)
                {
                    // Dispose stops the listener, which makes AcceptTcpClient throw. With
                    // _isRunning already false that exception is expected, so it goes unlogged and
                    // the loop ends.
                    if (_isRunning)
                    {
                        Logger.Debug(e);
                    }
                }
            }
        }
        finally
        {
            _listener.Stop();
            Logger.Info("Server stopped");
        }
    }

    /// <summary>
    /// Reads records until the client closes the stream or it fails; the using blocks close the
    /// client in every case.
    /// </summary>
    private void HandleClient(TcpClient client)
    {
        // One scratch array per client, so concurrent clients never mix partial reads.
        var frameData = new byte[_frameSize];
        using (client)
        using (var networkStream = client.GetStream())
        using (var bufferedStream = new BufferedStream(networkStream))
        using (var reader = new BinaryReader(bufferedStream))
        {
            try
            {
                while (true)
                {
                    var offset = 0;
                    // Read may return fewer bytes than requested, so the loop runs until a whole
                    // record is in; a return of 0 means the peer closed.
                    while (offset < _frameSize)
                    {
                        var read = reader.Read(frameData, offset, _frameSize - offset);
                        if (read == 0)
                        {
                            break;
                        }

                        offset += read;
                    }

                    // A record cut short by a disconnect is dropped, and the handler for this
                    // client ends.
                    if (offset < _frameSize)
                    {
                        break;
                    }

                    // Without a callback, complete records are still read and discarded, which
                    // keeps the stream aligned on record boundaries.
                    if (OnFrameCallback != null)
                    {
                        // The timestamp is taken only after the whole record has arrived.
                        var timestamp = PrecisionTime.UtcTicks;
                        var frameNumber = BinaryPrimitives.ReadUInt32BigEndian(frameData[..4]);
                        // The callback runs under the lock, so no other client writes the buffer
                        // meanwhile. The callback must finish with _buffer, or copy it, before it
                        // returns.
                        lock (_buffer)
                        {
                            Buffer.BlockCopy(frameData, 4, _buffer.Data, 0, _buffer.DataSize);
                            OnFrameCallback.OnFrame(_buffer, timestamp, frameNumber, 0, 0f);
                        }
                    }
                }
            }
            catch (IOException e)
            {
                Logger.Debug(e, "Client disconnected");
            }
            catch (SocketException e)
            {
                Logger.Debug(e, "Socket exception occurred");
            }
            finally
            {
                Logger.Info("Client disconnected and resources cleaned");
            }
        }
    }

    public override void PostCaptureFrames()
    {
    }

    public override void CaptureFrame()
    {
    }

    public override void PreCaptureFrames()
    {
    }

    /// <summary>
    /// Clearing _isRunning before stopping the listener lets ServerLoop treat the resulting socket
    /// exception as shutdown; Join then waits for that loop to finish. Client tasks are not waited
    /// for.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (!_isDisposed)
        {
            _isDisposed = true;
            if (disposing)
            {
                _isRunning = false;
                _listener?.Stop();
                _serverThread?.Join();
                _serverStartedEvent.Dispose();
            }
        }

        base.Dispose(disposing);
    }
}
