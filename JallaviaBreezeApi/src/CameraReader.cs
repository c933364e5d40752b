using Jallavia.Breeze.Api.ErrorHandling;
using Jallavia.Breeze.Api.Frames;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using NLog;
using ReferenceAction = Jallavia.Breeze.Api.Util.References.ReferenceHandler.ReferenceAction;

namespace Jallavia.Breeze.Api;

/// <summary>
/// Reads a camera on a task: as frames, taken from a reuse queue when the receiver hands them
/// back, or as the camera's lines.
/// </summary>
public class CameraReader
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    /// <summary>
    /// The share of the camera's frames that CaptureFrames hands on: 0.5 passes every second
    /// frame, 1 (or more) passes all.
    /// </summary>
    public static float FrameRatio { get; set; } = 1;

    private RtConcurrentQueue<RawFrame>? _reuseQueue;
    private volatile ICamera? _camera;
    private volatile bool _stopReading;

    /// <summary>
    /// A pool of frames of the camera's size; frames read with reuse come from it and go back to
    /// it with RawFrame.Reuse().
    /// </summary>
    public RtConcurrentQueue<RawFrame> InitiateReuseQueue(ICamera camera, int size)
    {
        _reuseQueue?.Dispose();
        RtConcurrentQueue<RawFrame>? queue = null;
        queue = new RtConcurrentQueue<RawFrame>(size, () => CreateFrame(camera, queue));
        _reuseQueue = queue;
        queue.EnsureAtCapacity();
        return queue;
    }

    private static RawFrame CreateFrame(ICamera camera, RtConcurrentQueue<RawFrame>? reuseQueue)
    {
        var frame = RawHelper.CreateFrame(camera.DataSize, new BandCount(camera.ImageHeight), new LineWidth(camera.ImageWidth),
            BandNames.FromCamera(camera));
        frame.ReuseQueue = reuseQueue;
        return frame;
    }

    /// <summary>
    /// Captures frameCount frames (without limit when not positive). With reuseFrames the frames
    /// come from the reuse queue, so the receiver must hand each back; otherwise every frame is
    /// new and can be kept. An action starts the capture ignoring frames (ForceReference,
    /// GetNoSample, TakeIgnoreFrames) until the camera is told to stop ignoring, and marks a
    /// reference capture (all but ForceReference).
    /// </summary>
    public Task CaptureFrames(ICamera camera, int frameCount, bool reuseFrames, Action<RawFrame> onFrame, Action onFinished,
        Action<Exception> onError, ReferenceAction? action = null)
    {
        RtConcurrentQueue<RawFrame>? queue = reuseFrames ? _reuseQueue ?? InitiateReuseQueue(camera, 1) : null;
        float ratio = FrameRatio;
        float share = 0;
        return Capture(camera, frameCount, line =>
        {
            if (ratio < 1)
            {
                share += ratio;
                if (share < 1)
                {
                    return;
                }

                share -= 1;
            }

            RawFrame frame = queue?.DequeueOrCreate() ?? CreateFrame(camera, null);
            frame.CopyFromBuffer(line, camera.Interleave, camera.ByteOrder);

            onFrame(frame);
        }, onFinished, onError, action);
    }

    /// <summary>
    /// Hands on every line the camera gives; the line object is reused by the camera, so the
    /// receiver copies what it keeps.
    /// </summary>
    public Task CaptureLines(ref ICamera camera, int lineCount = -1, Action<PixelLineWithTimestamp>? onLineReceived = null,
        Action? onCaptureFinished = null, Action<Exception>? onError = null, ReferenceAction? action = null)
    {
        return Capture(camera, lineCount, line => onLineReceived?.Invoke(line), onCaptureFinished ?? (() => { }),
            onError ?? (e => Logger.Error(e)), action);
    }

    private Task Capture(ICamera camera, int count, Action<PixelLineWithTimestamp> onLine, Action onFinished,
        Action<Exception> onError, ReferenceAction? action)
    {
        bool ignoreFrames = action is ReferenceAction.ForceReference or ReferenceAction.GetNoSample or ReferenceAction.TakeIgnoreFrames;
        bool isReferenceCapture = action is not null and not ReferenceAction.ForceReference;
        _stopReading = false;
        _camera = camera;
        return ExceptionHandlingTask.Run(onError, () =>
        {
            try
            {
                ((Camera)camera).Capture(line =>
                {
                    if (!_stopReading)
                    {
                        onLine(line);
                    }
                }, count, ignoreFrames, isReferenceCapture);
            }
            finally
            {
                onFinished();
            }
        });
    }

    /// <summary>
    /// No more frames are handed on, and the camera being read ends its capture.
    /// </summary>
    public void StopReadFrames()
    {
        _stopReading = true;
        if (_camera != null)
        {
            _camera.ShouldStopCapture = true;
        }
    }
}
