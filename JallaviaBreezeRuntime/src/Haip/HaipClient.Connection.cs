/*
 * Controls a camera over TCP. Each command is a 12-byte message sent on its own short-lived socket
 * through ExecuteSocketCommand. That path runs inside ExecuteWithStreamPause under _streamLock, so
 * a running stream is stopped, the command runs, and the stream is restarted with the same
 * callback. Live images come over a second socket read by a worker thread, which receives
 * fixed-size frames (header plus pixels, sized by GetDataSize), hands each to the callback and
 * reconnects after drops. Init must run first, because the resolution, data-size and mode methods
 * index into the _config it fills.
 */
using System;
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using NLog;
using Jallavia.Breeze.Api.ErrorHandling;

namespace Jallavia.Breeze.Runtime.Haip;

public partial class HaipClient(string ipAddress = "192.168.7.1", int tcpPort = 7892)
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// Defaults to the full FrameHeader size, which is 43 bytes with Pack = 1 (4+1+1+8+8+4+1+4+12),
    /// so by default pixel data starts right after the header.
    /// </summary>
    private int _headerSize = Marshal.SizeOf<FrameHeader>();

    /// <summary>
    /// Byte offset from the start of each frame (header + payload) to the pixel data.
    /// Set to -1 to reset to default.
    /// </summary>
    public int PixelDataOffset
    {
        get => _headerSize;
        // Values are clamped to 0..43, so setting 100 gives 43 and setting -5 gives 0, while -1
        // restores the default.
        set => _headerSize = value == -1 ? Marshal.SizeOf<FrameHeader>() : Math.Clamp(value, 0, Marshal.SizeOf<FrameHeader>());
    }
    
    /// <summary>
    /// Layout is sensor (1 byte), get/set (1), command (2), then two 32-bit parameters at offsets 4
    /// and 8, as written by PackToSpan.
    /// </summary>
    private const int MsgSize = 12;
    
    private CamConfig _config;
    private int _mode;

    private Socket? _streamConnection;
    private Thread? _liveStreamWorkerThread;

    private readonly Lock _streamLock = new();
    private Action<FrameHeader, Span<byte>>? _onImageCallback;
    
    /// <summary>
    /// Volatile because the worker thread reads it in its loop without holding _streamLock.
    /// </summary>
    private volatile bool _recordRunning;

    public string IpAddress { get; } = ipAddress;

    public CamConfig Init()
    {
        // The camera answers with the whole CamConfig struct and then a 12-byte acknowledgement.
        ExecuteSocketCommand(connection =>
        {
            Span<byte> buf = stackalloc byte[MsgSize];
            PackToSpan(buf, 0, Command.m_GET, Command.f_RECV_CONFIG, 0, 0);
            connection.Send(buf);

            // MarshalAs require a managed byte[]
            var recvBuf = new byte[Marshal.SizeOf<CamConfig>()];
            // A single Receive may return fewer bytes than asked, so reads repeat until the whole
            // struct is in.
            int received = 0;
            while (received < recvBuf.Length)
            {
                int n = connection.Receive(recvBuf, received, recvBuf.Length - received, SocketFlags.None);
                if (n <= 0)
                {
                    throw new SocketException((int)SocketError.ConnectionReset);
                }
                received += n;
            }
            unsafe
            {
                fixed (byte* p = recvBuf)
                {
                    // PtrToStructure copies the ByValArray fields into new managed arrays, so
                    // _config does not point into recvBuf.
                    _config = Marshal.PtrToStructure<CamConfig>((IntPtr)p);
                }
            }

            // Drains the trailing acknowledgement into the request buffer; its content is not
            // checked.
            connection.Receive(buf);
        });

        return _config;
    }

    /// <summary>
    /// Retries the connection if socket say connection is refused.
    /// Assuming this error is due to the camera is not finished rebooting.
    /// </summary>
    private Socket StartConnection()
    {
        // Allows three connect attempts in total. After the first and second refusals it waits 100
        // ms and then 200 ms, and the third refusal is rethrown. Other socket errors propagate at
        // once.
        int retryCount = 3;
        int retryDelay = 100; // ms

        while (true)
        {
            try
            {
                // Linger enabled with a zero timeout makes Dispose abort the connection
                // immediately instead of waiting on unsent data.
                var socket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp)
                {
                    NoDelay = true,
                    LingerState = new LingerOption(true, 0)
                };
                socket.Connect(new IPEndPoint(IPAddress.Parse(IpAddress), tcpPort));

                return socket;
            }
            catch (SocketException ex) when (ex.SocketErrorCode == SocketError.ConnectionRefused)
            {
                retryCount--;
                if (retryCount <= 0)
                {
                    throw;
                }

                Logger.DebugDebounced("Connection refused. Retrying after delay");
                Thread.Sleep(retryDelay);
                retryDelay *= 2;
            }
        }
    }

    private static void CloseConnection(Socket? socket)
    {
        if (socket == null) return;
        // Each step swallows socket and disposal errors, so closing an already broken or disposed
        // socket is harmless.
        try { socket.Shutdown(SocketShutdown.Both); } catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { }
        try { socket.Dispose(); } catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { }
    }

    /// <summary>
    /// Executes an action with stream pause/resume wrapper. If streaming is running, it will be paused
    /// while the action runs, then restarted afterward.
    /// </summary>
    private void ExecuteWithStreamPause(Action action)
    {
        // System.Threading.Lock allows re-entry, so the nested commands issued while starting or
        // stopping the stream can enter this scope again on the same thread.
        using (_streamLock.EnterScope())
        {
            // Check if streaming was running and save callback for restart
            bool wasRunning = _recordRunning;
            var savedCallback = _onImageCallback;

            // Stop streaming if running
            if (wasRunning)
            {
                StopCameraStreamInternal();
            }

            // Execute the command(s)
            action();

            // Restart streaming if it was running before
            if (wasRunning && savedCallback != null)
            {
                // Restarting recomputes the frame size, so a command that changed mode or pixel
                // format takes effect in the new stream.
                StartCameraStreamInternal(savedCallback);
            }
        }
    }

    /// <summary>
    /// Starts camera stream without lock (caller must hold _streamLock).
    /// </summary>
    private void StartCameraStreamInternal(Action<FrameHeader, Span<byte>> onImage)
    {
        int headerSize = Marshal.SizeOf<FrameHeader>();
        uint imagePayloadSize = GetDataSize();
        // Example: Mono8 at 640x480 gives 307200 + 43 = 307243 bytes per frame. The full header
        // size is always added, whatever PixelDataOffset says.
        uint dataLength = imagePayloadSize + (uint)headerSize;

        // Set only after GetDataSize has run, so its nested commands see no running stream and do
        // not try to pause it.
        _recordRunning = true;
        _onImageCallback = onImage;

        // Use dedicated connection for streaming to avoid blocking command operations
        _streamConnection = StartConnection();

        // Send start streaming command
        Span<byte> buf = stackalloc byte[MsgSize];
        // Parameter 2 selects continuous streaming, as listed for f_STARTSTREAMING.
        PackToSpan(buf, 0, Command.m_SET, Command.f_STARTSTREAMING, 2, 0);
        _streamConnection.Send(buf);

        // The worker receives the callback and frame length as they are now and does not pick up
        // later changes.
        _liveStreamWorkerThread = new Thread(() => RecordImageWorker(onImage, (int)dataLength));
        _liveStreamWorkerThread.Start();
    }

    /// <summary>
    /// Stops camera stream including sending stop command to camera.
    /// </summary>
    private void StopCameraStreamInternal()
    {
        // Cleared first so that the worker loop ends and the ExecuteSocketCommand below does not
        // try to pause the stream again. Closing the socket makes the worker's blocking Receive
        // fail, which lets Join return.
        _recordRunning = false;

        CloseConnection(_streamConnection);
        _liveStreamWorkerThread?.Join();

        // Send stop streaming command through command connection
        ExecuteSocketCommand(connection =>
        {
            Span<byte> commandBuffer = stackalloc byte[MsgSize];
            PackToSpan(commandBuffer, 0, Command.m_SET, Command.f_STOPSTREAMING, 0, 0);
            connection.Send(commandBuffer);
            connection.Receive(commandBuffer);
        });
    }

    /// <summary>
    /// Reconnects the stream socket after a dropped connection.
    /// Does not send a stop command to the camera (connection is already dead).
    /// </summary>
    private void ReconnectStream()
    {
        // Callers must hold _streamLock; the worker takes it before calling. No new thread is
        // started, because the existing worker keeps reading from the replaced _streamConnection.
        CloseConnection(_streamConnection);

        _streamConnection = StartConnection();
        Span<byte> buf = stackalloc byte[MsgSize];
        PackToSpan(buf, 0, Command.m_SET, Command.f_STARTSTREAMING, 2, 0);
        _streamConnection.Send(buf);
    }

    /// <summary>
    /// Waits for the camera's 12-byte reply before closing, and discards its content.
    /// </summary>
    private unsafe void SetCommand(byte sensor, Command command, uint p1, uint p2)
    {
        ExecuteSocketCommand(connection =>
        {
            Span<byte> buf = stackalloc byte[MsgSize];
            PackToSpan(buf, sensor, Command.m_SET, command, p1, p2);
            connection.Send(buf);
            connection.Receive(buf);
        });
    }

    public void GetCommand(byte sensor, Command command, Command p1, Command p2, out uint response1, out uint response2)
    {
        GetCommand(sensor, command, (uint)p1, (uint)p2, out response1, out response2);
    }

    public void GetCommand(byte sensor, Command command, uint p1, uint p2, out uint response1, out uint response2)
    {
        // Locals are needed because a lambda cannot capture out parameters. They are copied out
        // after the command completes.
        uint r1 = 0, r2 = 0;
        ExecuteSocketCommand(connection =>
        {
            Span<byte> buf = stackalloc byte[MsgSize];
            PackToSpan(buf, sensor, Command.m_GET, command, p1, p2);
            connection.Send(buf);

            var bytesReceived = connection.Receive(buf);
            // A single Receive must deliver the full 12-byte reply; a short read is reported as an
            // aborted connection.
            if (bytesReceived != MsgSize)
            {
                throw new SocketException((int)SocketError.ConnectionAborted);
            }

            r1 = MemoryMarshal.Read<uint>(buf[4..]);
            r2 = MemoryMarshal.Read<uint>(buf[8..]);
        });
        response1 = r1;
        response2 = r2;
    }

    public void StartCameraStream(Action<FrameHeader, Span<byte>> onImage)
    {
        using (_streamLock.EnterScope())
        {
            if (_recordRunning) return;
            StartCameraStreamInternal(onImage);
        }
    }

    public void StopCameraStream()
    {
        using (_streamLock.EnterScope())
        {
            if (!_recordRunning) return;
            StopCameraStreamInternal();
            _onImageCallback = null;
        }
    }

    public (uint width, uint height) GetResolution()
    {
        // Relies on Init having filled _config, since the Modes array is null in the default
        // struct.
        var config = _config.Modes[_mode];
        GetCommand(0, Command.f_GET_CURRENT_RESOLUTION, (uint)config.CamMode, 0, out var width, out var height);
        // A zero in either dimension falls back to the mode's SpectralBands as width and
        // SpatialPixel as height.
        if (width == 0 || height == 0)
        {
            // Probably not in streaming mode, get resolution from config instead
            width = (uint) config.SpectralBands;
            height = (uint) config.SpatialPixel;
        }
        return (width, height);
    }

    public uint GetDataSize()
    {
        var (width, height) = GetResolution();
        GetCommand(0, Command.f_PIXEL_FORMAT, Command.p_NONE, Command.p_NONE, out var r, out var dataSizeInBytes);
        // Size is computed from bits per pixel. Example: Mono1045 at 640x480 gives 640*480*10/8 =
        // 384000 bytes. ClassesColour ignores width and uses 3 bytes per row. Unknown formats use
        // 2 bytes per pixel.
        switch ((PixelFormat)r)
        {
            case PixelFormat.Mono8:
                dataSizeInBytes = (uint)(height * width * 8.0 / 8.0);
                break;
            case PixelFormat.Mono1045:
                dataSizeInBytes = (uint)(height * width * 10.0 / 8.0);
                break;
            case PixelFormat.Mono1023:
                dataSizeInBytes = (uint)(height * width * 12.0 / 8.0);
                break;
            case PixelFormat.ClassesColour:
                dataSizeInBytes = (uint)(height * 3 * 8.0 / 8.0);
                break;
            default:
                dataSizeInBytes = width * height * 2; // PixelFormat.Mono10/Mono10_Packed or unknown
                break;
        }

        return dataSizeInBytes;
    }

    private void ReceiveHeader()
    {
        var socket = _streamConnection;
        if (socket == null) return;
        // The 3 s timeout stays on the socket, so any later pause in frames longer than that also
        // raises an exception in the worker and triggers a reconnect.
        socket.ReceiveTimeout = 3000;
        var recvBuf = new byte[32];
        // One read of up to 32 bytes serves as the start confirmation. A timeout throws to the
        // caller rather than reaching the warning below.
        if (socket.Receive(recvBuf, 0, recvBuf.Length, SocketFlags.None) > 0)
        {
            Logger.Debug("Camera stream started successfully");
            return;
        }

        Logger.Warn("Camera stream could not be read");
    }

    private void RecordImageWorker(Action<FrameHeader, Span<byte>> onImage, int dataLength)
    {
        var recvBuf = new byte[dataLength];

        // Read once per worker, so a changed offset applies only after the stream restarts.
        var toSkip = PixelDataOffset;

        try
        {
            ReceiveHeader();
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            // A failure here ends the worker only when stopping; otherwise the frame loop still
            // starts.
            if (!_recordRunning) return;
        }

        while (_recordRunning)
        {
            try
            {
                var socket = _streamConnection;
                if (socket == null) continue;

                // Receive the entire payload (header + pixels)
                int totalReceived = 0;
                // Loops until the whole frame is in, because Receive may return partial data.
                while (totalReceived < dataLength)
                {
                    var bytesReceived = socket.Receive(recvBuf, totalReceived, dataLength - totalReceived, SocketFlags.None);
                    if (bytesReceived <= 0)
                    {
                        throw new SocketException((int)SocketError.ConnectionReset);
                    }
                    totalReceived += bytesReceived;
                }

                // Header is at the start of the payload
                var header = MemoryMarshal.AsRef<FrameHeader>(recvBuf.AsSpan());

                // Pixel data starts after header + skip bytes  
                onImage(header, recvBuf.AsSpan(toSkip));
            }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
            {
                if (_recordRunning)
                {
                    Logger.WarnDebounced("Connection dropped. Reconnecting in 1 sec.");
                    // The worker sleeps before taking the lock, so a stop issued meanwhile is seen
                    // by the checks below.
                    Thread.Sleep(TimeSpan.FromSeconds(1));

                    bool lockTaken = false;
                    // Polls in 10 ms steps instead of blocking, because StopCameraStreamInternal
                    // holds the lock while it Joins this thread. The loop gives up once
                    // _recordRunning turns false, which avoids a deadlock.
                    while (_recordRunning && !(lockTaken = _streamLock.TryEnter(10)))
                    {
                    }
                    if (lockTaken)
                    {
                        try
                        {
                            if (_recordRunning)
                            {
                                try
                                {
                                    // If reconnecting fails, the next pass of the loop fails on
                                    // the socket again and repeats this recovery.
                                    ReconnectStream();
                                    ReceiveHeader();
                                }
                                catch
                                {
                                    // Will retry on next loop iteration
                                }
                            }
                        }
                        finally
                        {
                            _streamLock.Exit();
                        }
                    }
                }
            }
        }
    }

    public CamConfig GetModeConfig()
    {
        return _config;
    }

    public int GetGain()
    {
        GetCommand(0, Command.f_GAIN, Command.p_NONE, Command.p_NONE, out var response1, out _);
        return (int)response1;
    }

    public int GetMode()
    {
        return _mode;
    }

    public int GetExposure()
    {
        // Asks with parameter 2 set to 1, the same unit SetExposure writes.
        GetCommand(0, Command.f_EXPOSURE, 0, 1, out var response1, out _);
        return (int)response1;
    }

    public int GetFps()
    {
        GetCommand(0, Command.f_FRAMERATE, Command.p_NONE, Command.p_NONE, out var response1, out _);
        return (int)response1;
    }

    public float GetTemperature()
    {
        GetCommand(0, Command.f_TEMPERATURE, Command.p_NONE, Command.p_NONE, out var response1, out var response2);
        // The reply is a value and a divisor. Example: 253 and 10 give 25.3. A zero divisor is
        // treated as 10 to avoid dividing by zero.
        if (response2 == 0)
        {
            response2 = 10;
        }

        return response1 / (float)response2;
    }

    /// <summary>
    /// Executes an action with a dedicated socket connection.
    /// </summary>
    private void ExecuteSocketCommand(Action<Socket> action)
    {
        ExecuteWithStreamPause(() =>
        {
            // One fresh connection per command, closed in the finally block even when the action
            // throws.
            var connection = StartConnection();

            try
            {
                action(connection);
            }
            finally
            {
                CloseConnection(connection);
            }
        });
    }

    private static void PackToSpan(Span<byte> buffer, byte sensor, Command getset, Command command, uint p1, uint p2)
    {
        buffer[0] = sensor;
        buffer[1] = (byte)getset;
        buffer[2] = (byte)command;
        // Command is a byte, so this high byte is always 0.
        buffer[3] = (byte)((byte)command >> 8);
        // Parameters are written in the machine's byte order.
        MemoryMarshal.Write(buffer[4..], in p1);
        MemoryMarshal.Write(buffer[8..], in p2);
    }

    public string GetSerialNr()
    {
        string serialNumber = string.Empty;

        ExecuteSocketCommand(connection =>
        {
            // Send serial number request
            Span<byte> buf = stackalloc byte[MsgSize];
            PackToSpan(buf, 0, Command.m_GET, Command.f_SERIALNR, 0, 0);
            connection.Send(buf);

            // Receive serial number
            Span<byte> snBuf = stackalloc byte[20];
            // The serial number arrives as up to 20 ASCII bytes with NUL padding, which is
            // trimmed. If nothing is received, an empty string is returned.
            if (connection.Receive(snBuf) > 0)
            {
                serialNumber = Encoding.ASCII.GetString(snBuf).Trim('\0');
            }

            // Receive serial number ack
            connection.Receive(buf);
        });

        return serialNumber;
    }

    public void SetGain(uint gain)
    {
        SetCommand(0, Command.f_GAIN, gain, 0);
    }

    public void SetMode(uint pMode)
    {
        // The argument is an index into _config.Modes that is mapped to its CamMode. _mode is
        // updated only after the command succeeds, so a failing send leaves it unchanged.
        SetCommand(0, Command.f_MODE, (uint)_config.Modes[pMode].CamMode, 0);
        _mode = (int)pMode;
    }

    public void SetExposure(uint exposure)
    {
        SetCommand(0, Command.f_EXPOSURE, exposure, 1); // P2 is the unit, defaults to uSec. 0: seconds, 1: ms, 2: us, 3: ns.
    }

    public void SetFPS(uint value)
    {
        SetCommand(0, Command.f_FRAMERATE, value, 0);
    }
}
