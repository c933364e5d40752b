using System.Diagnostics;
using System.Threading;

namespace Jallavia.Hardware.Device.Util
{
    /// <summary>
    /// Paces a loop to a fixed rate against a running total of frame times, so a slow frame is
    /// caught up by shorter later waits rather than shifting the schedule.
    /// </summary>
    public class RateKeeper
    {
        private long _desiredFrameTimeTicks;

        private long _totalFrameTimeTicks;
        private readonly bool _waitOnFirstCall;
        private readonly bool _catchUp = true;
        private bool _abort;

        private readonly long ResetTimeInMs = 3600000; // 3600 sec = 1 hour
        private readonly long OneSecondInTicks = Stopwatch.Frequency;
        private readonly long OneMillisecondInTicks = Stopwatch.Frequency / 1000;

        private bool _firstCall = true;
        private readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        public RateKeeper(double desiredFrequency, bool waitOnFirstCall = true)
        {
            _waitOnFirstCall = waitOnFirstCall;

            UpdateFrameRate(desiredFrequency);
        }

        /// <summary>
        /// Unless it targets the average rate over the whole run and may catch up, a late call
        /// moves the schedule to now, so the time lost is not made up by shorter later waits.
        /// </summary>
        public RateKeeper(double desiredFrequency, bool targetingAverageFpsOverWholeDuration, bool allowCatchup)
            : this(desiredFrequency)
        {
            _catchUp = targetingAverageFpsOverWholeDuration && allowCatchup;
        }

        public void UpdateFrameRate(double desiredFrequency)
        {
            // A zero frequency gives an infinite tick count whose conversion to long is undefined;
            // frequency must be positive.
            _desiredFrameTimeTicks = (long)(OneSecondInTicks / desiredFrequency);

            Reset();
        }

        /// <summary>
        /// Reports the rate after truncation to whole ticks, which may differ slightly from the
        /// requested one.
        /// </summary>
        public double Fps => (double)OneSecondInTicks / _desiredFrameTimeTicks;

        public void Reset()
        {
            _firstCall = true;
            _abort = false;
        }

        /// <summary>
        /// The first call after Reset starts the clock and, if waitOnFirstCall is false, returns at
        /// once.
        /// </summary>
        public void WaitIfNeeded()
        {
            if (_firstCall)
            {
                _totalFrameTimeTicks = 0;
                _stopwatch.Restart();

                _firstCall = false;

                if (!_waitOnFirstCall)
                {
                    return;
                }
            }

            _totalFrameTimeTicks += _desiredFrameTimeTicks;

            var elapsedStopWatchTimeTicks = _stopwatch.ElapsedTicks;
            var delayInTicksOrZero = _totalFrameTimeTicks - elapsedStopWatchTimeTicks;

            while (delayInTicksOrZero > 0 && !_abort)
            {
                //If there is more then one millisecond of wait time then sleep for at least one millisecond - reducing  high cpu
                if (delayInTicksOrZero * 1000 / OneSecondInTicks > 1)
                {
                    Thread.Sleep(1);
                }

                // Just wait if we should stop
                elapsedStopWatchTimeTicks = _stopwatch.ElapsedTicks;
                delayInTicksOrZero = _totalFrameTimeTicks - elapsedStopWatchTimeTicks;
            }

            if (!_catchUp && delayInTicksOrZero < 0)
            {
                _totalFrameTimeTicks = elapsedStopWatchTimeTicks;
            }

            // After an hour of accumulated schedule the clock restarts, keeping totals bounded;
            // the next call then starts a fresh schedule.
            if (_totalFrameTimeTicks > ResetTimeInMs * OneMillisecondInTicks)
            {
                Reset();
            }
        }

        public void Abort()
        {
            // Ends the current wait; Reset clears it again.
            _abort = true;
        }
    }
}
