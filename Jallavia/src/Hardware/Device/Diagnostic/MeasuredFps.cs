/*
 * Counts frames in a window and derives a frame rate from a stopwatch that restarts whenever the
 * first frame after a reset is counted, so rate and elapsed time cover only the current window.
 */
using System.Diagnostics;

namespace Jallavia.Hardware.Device.Diagnostic
{
    public class MeasuredFps
    {
        public int FrameCount;

        private readonly Stopwatch stopwatch = new Stopwatch();
        
        public void Increase()
        {
            // The post-increment tests the old count, so only the first frame after construction
            // or Reset restarts the stopwatch.
            if (FrameCount++ == 0)
            {
                stopwatch.Restart();
            }
        }

        /// <summary>
        /// Frames divided by seconds since that first frame, e.g. 150 frames over 5 s gives 30.
        /// </summary>
        public float Actual => FrameCount / (float) stopwatch.Elapsed.TotalSeconds;

        public string ActualFormat => ((int) Actual) + " fps";

        public long ElapsedMs => (long) stopwatch.Elapsed.TotalMilliseconds;

        public void Reset()
        {
            FrameCount = 0;
        }
    }
}
