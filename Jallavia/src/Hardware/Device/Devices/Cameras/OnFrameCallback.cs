/*
 * Forwards camera frames to a caller-supplied action until a frame cap is reached, counting
 * delivered and ignored frames separately. Frames that arrive while IgnoreFrames is set, after the
 * cap, or without pixel data are counted as ignored. The raw-buffer OnFrame overload fills one
 * shared line object and sends it down the same path, where Log tracks the next expected frame
 * number to report gaps. PushTask repeats an action in a background loop tied to the camera
 * session and records any exception, so ThrowIfException can rethrow it on the caller's thread.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Jallavia.Hardware.Device.Diagnostic;
using Jallavia.Hardware.Device.Util;
using static Jallavia.Hardware.Device.Util.Time;

namespace Jallavia.Hardware.Device.Devices.Cameras;

public class OnFrameCallback
{
	public bool IgnoreFrames;
	public int FramesCaptureCount;
	public int IgnoreFrameCount;
	public bool IsReferenceCapture { get; init; }
	
	private readonly Action<PixelLineWithTimestamp> _onFrameAction;
	private readonly int _sessionId;
	private readonly int _maxFrameCount;
	private Exception _lastException;
	private long _expectedFrame;
	
    protected readonly CameraLogger _cameraLogger;

    /// <summary>
    /// The raw-buffer overload reuses this one instance on every call, so the action must copy
    /// anything it keeps past the call.
    /// </summary>
    private readonly PixelLineWithTimestamp _pixelLine = new(-1L);

    public OnFrameCallback(Action<PixelLineWithTimestamp> onFrameAction, int frameCount, int sessionId, int cameraId, bool ignoreFrames, bool showLogger)
    {
	    _onFrameAction = onFrameAction;
	    _sessionId = sessionId;
	    // A zero or negative count means no practical limit.
	    _maxFrameCount = frameCount > 0 ? frameCount : int.MaxValue;
	    _pixelLine.CameraId = cameraId;
	    IgnoreFrames = ignoreFrames;
	    // Only camera 0 with showLogger set gets a logger; otherwise Log only tracks frame
	    // numbers.
	    _cameraLogger = cameraId == 0 && showLogger
		    ? DiagnosticManager.GetInstance().CameraLogger
		    : null;
    }

    public bool OnFrame(PixelLineWithTimestamp pixelLine, int bufferSize)
    {
	    if (IgnoreFrames || Finished || pixelLine.PixelData == null)
	    {
		    IgnoreFrameCount++;
		    return false;
	    }
	    Log(pixelLine, bufferSize);
	    _onFrameAction(pixelLine);
	    FramesCaptureCount++;
	    return true;
    }
    
    public bool OnFrame(DataBuffer data, long inTime, long frameNumber, int bufferSize = 0, float temperature = 0)
    {
	    _pixelLine.PixelData = data;
	    _pixelLine.InTime = inTime;
	    _pixelLine.FrameNumber = frameNumber;
	    _pixelLine.Temperature = temperature;
	    return OnFrame(_pixelLine, bufferSize);
    }
    
    public void Log(PixelLineWithTimestamp pixelLine, int bufferSize)
    {
	    if (_cameraLogger != null && _expectedFrame > 0)
	    {
		    // Example: expected 10, received 13 gives 3 dropped; a repeated or older number clamps
		    // to 0.
		    var dropped = (int)Math.Max(pixelLine.FrameNumber - _expectedFrame, 0);
		    _cameraLogger.OnFrame(pixelLine.FrameNumber, bufferSize, dropped);
	    }

	    _expectedFrame = pixelLine.FrameNumber + 1;
    }

    public bool NotFinishedSession(int sessionId) 
    {
	    return _sessionId == sessionId && FramesCaptureCount < _maxFrameCount;
    }

    public bool Finished => FramesCaptureCount >= _maxFrameCount;

    public bool NotFinished => FramesCaptureCount < _maxFrameCount;
    
    public bool HasIgnoredFrames()
    {
	    return IgnoreFrameCount > 0;
    }

    public void ToggleIgnoreFrames()
    {
	    IgnoreFrames = false;
    }
    
    internal void TryAction(Action action)
    {
	    try
	    {
		    action.Invoke();
	    }
	    catch (Exception e)
	    {
		    _lastException = e;
		    // Stored before rethrowing so ThrowIfException can replay it later with its original
		    // stack trace.
		    throw;
	    }
    }

    public void ThrowIfException()
    {
	    if (_lastException != null)
	    {
		    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(_lastException).Throw();
	    }
    }

    public PushTask CreatePushTask(Camera camera, Action action)
    {
	    return new PushTask(camera, this, action);
    }

    public class PushTask
    {
	    private readonly Task _callbackTask;

	    internal PushTask(Camera camera, OnFrameCallback frameCallback, Action action)
	    {
		    _callbackTask = Task.Run(() =>
		    {
			    // The loop ends when the camera's session id changes, the frame cap is reached, or
			    // the action throws.
			    while (frameCallback.NotFinishedSession(camera.SessionId))
			    {
				    frameCallback.TryAction(action);
			    }
		    });
	    }

	    public void WaitFinished()
	    {
		    const double timeoutInMilliseconds = 5000;
		    var t = new Seconds(timeoutInMilliseconds / 1000);
		    ThreadUtil.AwaitOrThrow(() => _callbackTask.IsCompleted, t, "Timeout (" + t.Compact() + ") waiting callback task to finish");
	    }
    }
}
