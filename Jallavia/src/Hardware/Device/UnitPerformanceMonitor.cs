/*
 * Times blocks of code with the Windows high-resolution counter. Start records a counter value,
 * and Stop turns the difference into a duration and folds it into the running last, total, minimum
 * and maximum values. Durations are kept in nanoseconds and converted to milliseconds only when
 * read through the properties. Start must come before each Stop, because Stop subtracts whatever
 * start value was recorded last.
 */
using System.Runtime.InteropServices;

namespace Jallavia.Hardware.Device
{
    /// <summary>
    /// Measures the time that is spent within a block of code and calculate averages or report into log file.
    /// </summary>
    public class UnitPerformanceMonitor
    {
        /// <summary>
        /// Nanoseconds per second, used to turn counter ticks into nanoseconds.
        /// </summary>
        readonly decimal _multiplier = 1e9m;

        public UnitPerformanceMonitor(string name, bool resetOnToString) : this(name)
        {
        }

        public UnitPerformanceMonitor(string name)
        {
            Name = name;
            QueryPerformanceFrequency(out _frequency);
        }

        public UnitPerformanceMonitor(string name, long frequency)
        {
            Name = name;
            _frequency = frequency;
        }

        [DllImport("KERNEL32")]
        static extern bool QueryPerformanceCounter(out long lpPerformanceCount);

        [DllImport("Kernel32.dll")]
        static extern bool QueryPerformanceFrequency(out long lpFrequency);

        /// <summary>
        ///     The last measurement in milliseconds
        /// </summary>
        public double Previous
        {
            get { return toMilliSeconds(_lastDuration); }
        }

        /// <summary>
        ///     The average time in milliseconds
        /// </summary>
        public double Averange
        {
            // Before any Stop both the total and the count are zero, so the average is 0/0, which
            // is NaN.
            get { return toMilliSeconds(_totalDuration / _cycles); }
        }

        /// <summary>
        ///     The maximum time span in milliseconds.
        /// </summary>
        public double Max
        {
            get { return toMilliSeconds(_maxDuration); }
        }

        /// <summary>
        ///     The minimum time span in milliseconds.
        /// </summary>
        public double Min
        {
            get { return toMilliSeconds(_minDuration); }
        }

        public string Name { get; }

        private readonly long _frequency;

        private int _cycles;
        private long _end;
        private double _lastDuration;
        private double _maxDuration;
        private double _minDuration;
        private long _start;
        private double _totalDuration;

        public void Start()
        {
            QueryPerformanceCounter(out _start);
        }

        public void Stop()
        {
            QueryPerformanceCounter(out _end);
            // With a frequency of 10,000,000 counts per second and 25,000 counts elapsed, this
            // gives 25,000 × 1e9 / 1e7 = 2,500,000 ns, which Previous reports as 2.5 ms.
            _lastDuration = (_end - _start) * (double)_multiplier / _frequency;
            _totalDuration += _lastDuration;
            _cycles++;
            // Zero marks that no measurement exists yet, so a measured duration of exactly zero is
            // replaced by the next one.
            if (_minDuration == 0 || _lastDuration < _minDuration)
            {
                _minDuration = _lastDuration;
            }

            if (_maxDuration == 0 || _lastDuration > _maxDuration)
            {
                _maxDuration = _lastDuration;
            }
        }

        public override string ToString()
        {
            return "'" + Name + "' avg: " + Averange + " ms.";
        }

        private double toMilliSeconds(double duration)
        {
            // Converts nanoseconds to milliseconds.
            return duration / 1e6;
        }
    }
}
