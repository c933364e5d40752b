using System.Diagnostics;

namespace Jallavia.HardwareSDK.Device.Diagnostic;

public class MeasuredFps
{
    public int FrameCount;
    private readonly Stopwatch stopwatch = new();

    public void Increase()
    {
        // The stopwatch restarts on the first frame after a reset, so each window is timed from
        // that frame.
        if (FrameCount++ == 0)
        {
            stopwatch.Restart();
        }
    }

    /// <summary>
    /// Frames divided by the seconds since the window's first frame.
    /// </summary>
    public float Actual => FrameCount / (float)stopwatch.Elapsed.TotalSeconds;

    public string ActualFormat => ((int) Actual).ToString() + " fps";

    public long ElapsedMs => (long) stopwatch.Elapsed.TotalMilliseconds;

    public void Reset()
    {
        FrameCount = 0;
    }
}
