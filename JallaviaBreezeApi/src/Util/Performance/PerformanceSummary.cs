/*
 * Collects wall-clock durations of repeated runs and summarizes them. Each Start/Stop pair appends
 * one sample in milliseconds, and ToString reports the thread count, the shortest sample, the mean
 * and a frames-per-second figure.
 */
using Jallavia.Breeze.Client.Core;

namespace Jallavia.Breeze.Api.Util.Performance
{
    public class PerformanceSummary
    {
        private readonly int _frames;
        private readonly int _threads;
        private readonly List<long> _times;
        private long _start;

        public PerformanceSummary(int frames, int threads)
        {
            _frames = frames;
            _threads = threads;
            _times = new List<long>();        
        }

        public virtual void Start()
        {
            _start = DateTimeHelper.CurrentUnixTimeMillis();
        }

        public virtual void Stop()
        {
            _times.Add(DateTimeHelper.CurrentUnixTimeMillis() - _start);
        }

        public override string ToString()
        {
            long sum = 0;
            var min = long.MaxValue;
            foreach (var time in _times)
            {
                sum += time;
                min = Math.Min(min, time);
            }

            // Integer mean of the samples; at least one Stop is needed first, since an empty list
            // makes this a division by zero.
            sum /= _times.Count;

            // The last figure is frames per second at the mean time, e.g. 300 frames at 1500 ms
            // gives 200.
            return $"Threads: {_threads}, min = {new Hardware.Device.Util.Time.MilliSeconds(min)}, average = {new Hardware.Device.Util.Time.MilliSeconds(sum)}\t{(float)(_frames * 1000) / sum}";
        }
    }
}
