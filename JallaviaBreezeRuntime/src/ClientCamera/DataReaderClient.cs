/*
 * Runs a high-priority reader thread that receives packets through the subclass's Receive, lets
 * Handle fill a pixel line, and queues completed lines for NextPixelLine. Lines circulate through
 * a reuse pool. The reader takes one, and the consumer gives it back with Return, or NextPixelLine
 * returns it itself when the line's timing trailer is out of range. While the camera is not
 * capturing, the reader keeps draining Receive and clears the queue once per idle stretch. Start
 * must run before Stop, because Stop dereferences the thread Start creates.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Runtime.ClientCamera.Udp;
using Jallavia.Hardware.Device.Diagnostic;
using Thread = System.Threading.Thread;

namespace Jallavia.Breeze.Runtime.ClientCamera;

public abstract class DataReaderClient
{
    public const int HeaderSize = 35;
    protected const int MaxMetaDataSize = 50;
    protected const int MaxNumberOfTimeStamps = 2;
    private const int TimeoutMessageMs = 1000;
    private const int MaxTimeMs = 50;

    private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

    private readonly RtOverflowQueueReuseBag<PixelLineWithTimestamp> _pixelLineQueue;
    private readonly int _timeoutExceptionMs;
    private readonly Camera _camera;
    private readonly Action<Exception>? _onError;
    private bool _stop;

    private Thread? _thread;

    protected abstract int MaxPacketSize();
    protected abstract void OnServerConnect();
    protected abstract int Receive(byte[] buffer, int offset, int size);
    protected abstract bool Handle(PixelLineWithTimestamp pixelLine, byte[] received, int size);

    public int QueueSize => _pixelLineQueue.Count;

    protected DataReaderClient(int bufferSize, int dataSize, Camera camera, int timeoutExceptionMs = 5000,
        Action<Exception>? onError = null)
    {
        _camera = camera;
        _timeoutExceptionMs = timeoutExceptionMs;
        _onError = onError;
        // The virtual property is read once here, using the subclass override, so the factory
        // gives every created line the same extra size.
        var extra = Extra;
        _pixelLineQueue = new RtOverflowQueueReuseBag<PixelLineWithTimestamp>(bufferSize,
            () => new PixelLineWithTimestamp(dataSize, extra));
        Logger.Info($"Camera buffer size: {bufferSize}");
    }

    protected virtual int Extra => 58;

    private void EnsureReuseBufferIsFull()
    {
        _pixelLineQueue.EnsureReuseIsFull();
    }

    public void Stop()
    {
        _stop = true;
        // Waits up to 2 seconds for the reader to leave its loop; OnServerStop runs even if it has
        // not.
        if (_thread!.IsAlive && !_thread.Join(TimeSpan.FromSeconds(2)))
            Logger.Warn("Thread failed to join");
        OnServerStop();
    }

    public void Start()
    {
        _stop = false;
        _thread = new Thread(ListenToStreamServer)
            {Priority = ThreadPriority.Highest, Name = nameof(DataReaderClient)};
        _thread.Start();
    }

    protected virtual void OnServerStop()
    {
    }

    private void ListenToStreamServer()
    {
        OnServerConnect();
        EnsureReuseBufferIsFull();
        var packet = new UdpPacket(MaxPacketSize());
        // The same line is passed to Handle with each new packet until Handle returns true; only
        // then is it queued and replaced.
        var pixelLine = _pixelLineQueue.DequeueReuseOrCreate();
        var clearedQueue = false;
        while (!_stop)
        {
            if (_camera.IsCapturing())
            {
                clearedQueue = false;
                packet.Filled = Receive(packet.Buffer, 0, packet.Buffer.Length);
                if (packet.Filled > 0 &&
                    Handle(pixelLine, packet.Buffer, packet.Filled))
                {
                    _pixelLineQueue.AddCheckCapacity(pixelLine);
                    pixelLine = _pixelLineQueue.DequeueReuseOrCreate();
                }
            }
            else
            {
                // Camera not capturing, discard the received data
                if (!clearedQueue)
                {
                    // Clears queued lines once when capturing stops; the flag resets as soon as
                    // capturing resumes.
                    ReSync();
                    clearedQueue = true;
                }

                Receive(packet.Buffer, 0, packet.Buffer.Length);
            }
        }
    }


    public PixelLineWithTimestamp? NextPixelLine()
    {
        var timeout = 0;
        while (_camera.IsCapturing())
        {
            _pixelLineQueue.TryDequeue(out var pixelLine);

            if (pixelLine != null)
            {
                var data = pixelLine.PixelData;
                // The trailer holds two big-endian ints after DataEnd; each is divided by 100 to
                // give the stored value, then by 10000 for the range check. Example: raw 3,000,000
                // gives 30,000 and 3, which is accepted; raw 60,000,000 gives 600,000 and 60,
                // which is over 50 and rejected, as is any negative value.
                if (data.Extra >= 8)
                {
                    pixelLine.CameraProcessTime = data.ToIntBigEndian(data.DataEnd) / 100;
                    pixelLine.CameraDeltaToPreviousFrame = data.ToIntBigEndian(data.DataEnd + 4) / 100;
                    var cameraProcessTimeMs = pixelLine.CameraProcessTime / 10000;
                    var cameraDeltaMs = pixelLine.CameraDeltaToPreviousFrame / 10000;
                    if (cameraProcessTimeMs is < 0 or > MaxTimeMs || cameraDeltaMs is < 0 or > MaxTimeMs)
                    {
                        // A rejected line goes straight back to the pool and the caller gets null,
                        // the same result as a timeout.
                        _pixelLineQueue.AddReuse(pixelLine);
                        return null;
                    }
                }

                return pixelLine;
            }

            // Each empty poll sleeps about 1 ms, so the counter approximates milliseconds: a
            // warning every 1000 polls, and one error report plus ReSync when it reaches the
            // timeout.
            timeout++;
            if (timeout >= TimeoutMessageMs && timeout % TimeoutMessageMs == 0)
                Logger.Warn($"Buffer queue is empty, nothing to read for {TimeoutMessageMs / 1000}sec");
            if (timeout == _timeoutExceptionMs)
            {
                _onError?.Invoke(new CodedException(CodedMessage.CameraErrorCode, "Camera not streaming"));
                ReSync();
                return null;
            }

            Thread.Sleep(1);
        }

        return null;
    }

    public void Return(PixelLineWithTimestamp pixelLine)
    {
        _pixelLineQueue.AddReuse(pixelLine);
    }

    public virtual void ReSync()
    {
        _pixelLineQueue.ClearQueue();
        EnsureReuseBufferIsFull();
    }
}
