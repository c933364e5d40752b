/*
 * Reader variant that queues raw packets instead of pixel lines: the high-priority thread only
 * receives into pooled UdpPacket buffers, and NextPixelLine runs Handle on the caller's thread.
 * All handled packets fill one shared PixelLineWithTimestamp, so the object NextPixelLine returns
 * is overwritten by the next call. A packet goes back to the pool right after Handle, whether or
 * not it completed a line.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Runtime.ClientCamera.Udp;
using Jallavia.Hardware.Device.Devices.Cameras;
using Thread = System.Threading.Thread;

namespace Jallavia.Breeze.Runtime.ClientCamera;

public abstract class DataReaderClientWithPacketQueue
{
    public static readonly int HeaderSize = 35;

    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    protected readonly RtOverflowQueueReuseBag<UdpPacket> PacketQueue;
    private readonly PixelLineWithTimestamp _pixelLine;

    protected const int MaxMetaDataSize = 50;
    protected const int MaxNumberOfTimeStamps = 2;
    private const int TimeoutMessageMs = 1000;
    private readonly Camera _camera;
    private readonly Action<Exception>? _onError;

    private CancellationTokenSource? _cancellationTokenSource;

    protected abstract int MaxPacketSize();
    protected abstract void OnServerConnect();
    protected abstract int Receive(byte[] buffer, int offset, int size);
    protected abstract bool Handle(PixelLineWithTimestamp pixelLine, byte[] received, int size);

    public int QueueSize => PacketQueue.Count;

    private readonly int _timeoutExceptionMs = 5000;

    protected DataReaderClientWithPacketQueue(int bufferSize, int dataSize, Camera camera, int timeoutExceptionMs = 5000,
        Action<Exception>? onError = null)
    {
        DataSize = dataSize;
        _camera = camera;
        _timeoutExceptionMs = timeoutExceptionMs;
        _onError = onError;
        Extra = 58;
        // The packet pool holds 21 times the requested buffer size; for example, 100 gives 2100
        // packet buffers.
        var nrBuffers = bufferSize * 21;
        PacketQueue = new RtOverflowQueueReuseBag<UdpPacket>(nrBuffers, () => new UdpPacket(MaxPacketSize()));
        _pixelLine = new PixelLineWithTimestamp(DataSize, Extra);

        Logger.Info($"Camera buffer size: {bufferSize}");
    }

    private void EnsureReuseBufferIsFull()
    {
        PacketQueue.EnsureReuseIsFull();
    }

    public void Stop()
    {
        // The token source is created on the reader thread, so Stop has nothing to cancel until
        // that thread has begun listening.
        _cancellationTokenSource?.Cancel();
        OnServerStop();
    }

    public void Start()
    {
        new Thread(ListenToStreamServer)
            {Priority = ThreadPriority.Highest}.Start();
    }

    protected int DataSize { get; }

    protected int Extra { get; }

    protected virtual void OnServerStop()
    {
    }

    private void ListenToStreamServer()
    {
        OnServerConnect();
        _cancellationTokenSource = new CancellationTokenSource();
        EnsureReuseBufferIsFull();
        var readBuffer = new UdpPacket(MaxPacketSize());
        while (!_cancellationTokenSource.Token.IsCancellationRequested)
        {
            if (_camera.IsCapturing())
            {
                var buffer = PacketQueue.DequeueReuseOrCreate();
                // Receives after any bytes the buffer already holds, into its remaining space;
                // NextPixelLine resets Filled to 0 before the buffer returns to the pool.
                buffer.Filled += Receive(buffer.Buffer, buffer.Filled, buffer.Available);
                PacketQueue.AddCheckCapacity(buffer);
            }
            else
            {
                // Camera not capturing, discard the received data
                Receive(readBuffer.Buffer, 0, readBuffer.Available);
                // Unlike DataReaderClient, the queue is cleared after every discarded receive
                // while the camera is not capturing.
                ReSync();
            }
        }
    }


    public PixelLineWithTimestamp? NextPixelLine()
    {
        var timeout = 0;
        // Loops whether or not the camera is capturing; it leaves only with a handled line or at
        // the timeout.
        while (true)
        {
            PacketQueue.TryDequeue(out var buffer);

            if (buffer != null)
            {
                var handled = false;
                if (buffer.Filled > 0)
                    handled = Handle(_pixelLine, buffer.Buffer, buffer.Filled);

                buffer.Filled = 0;
                PacketQueue.AddReuse(buffer);
                // Packets that are empty or did not complete a line are skipped without sleeping
                // or advancing the timeout.
                if (!handled) continue;
                return _pixelLine;
            }

            timeout++;
            if (timeout >= TimeoutMessageMs && timeout % TimeoutMessageMs == 0)
                Logger.Warn($"Buffer queue is empty, nothing to read for {TimeoutMessageMs / 1000}sec");
            // The counter grows only on empty polls of about 1 ms each, so the default 5000 means
            // roughly five seconds without any packet.
            if (timeout == _timeoutExceptionMs)
            {
                _onError?.Invoke(new CodedException(CodedMessage.CameraErrorCode, "Camera not streaming"));
                ReSync();
                return null;
            }

            Thread.Sleep(1);
        }
    }

    protected virtual void ReSync()
    {
        PacketQueue.ClearQueue();
        EnsureReuseBufferIsFull();
    }
}
