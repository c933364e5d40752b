/*
 * Measures the time from construction until Stop and, when frames were counted, also reports a
 * frame rate. Frames come from the constructor and from AddFrames, and Stop or StopAndPrint ends
 * the measurement.
 */
using System.Diagnostics;

namespace Jallavia.Breeze.Api.Util.Performance;

public class PerformanceLogger
{
    private readonly Stopwatch _stopWatch;
    private int _numberOfFrames;

    public PerformanceLogger(int numberOfFrames = 0)
    {
        _stopWatch = Stopwatch.StartNew();
        _numberOfFrames = numberOfFrames;
    }

    public void AddFrames(int frames)
    {
        _numberOfFrames += frames;
    }

    public string Stop()
    {
        _stopWatch.Stop();
        var t = new Hardware.Device.Util.Time.MilliSeconds(_stopWatch.ElapsedMilliseconds);

        if (_numberOfFrames > 0)
        {
            double fps = 0;
            // Frames per millisecond times 1000 gives frames per second, e.g. 120 frames in 2000
            // ms gives 60; below 1 ms the rate stays 0.
            if (t.Ms > 0) fps = (double) _numberOfFrames / t.Ms * 1000;
            return $"{RtDataFormat.ToString(fps, 4)}fps, {t.Compact()}";
        }

        return t.Compact() ?? "";
    }

    public void StopAndPrint()
    {
        Console.WriteLine($@"Done ({Stop()})");
    }
}
