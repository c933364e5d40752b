/*
 * Measures output timing for each pixel line: how long a line took from input to output, the
 * spacing between consecutive inputs and outputs, and the time from output to sending. Three
 * MinMaxAverage accumulators gather delta and spacing per window, and a console summary is printed
 * when the window passes the print interval. While DiagnosticManager reports diagnostics running,
 * one TimeInfo per call is kept in TimeInfos. Save uses that list as the row list of the
 * diagnostic file.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Jallavia.Hardware.Device.Devices.Cameras;

namespace Jallavia.Hardware.Device.Diagnostic
{
    public class OutLogger : AbstractLogger
    {
        /// <summary>
        /// Window statistics for input-to-output delay and for input and output spacing; they are
        /// reset after each printed summary.
        /// </summary>
        private readonly MinMaxAverage _delta;
        private readonly MinMaxAverage _inDiff;
        private readonly MinMaxAverage _outDiff;

        private readonly DiagnosticManager _diagnosticManager;
        /// <summary>
        /// Timestamps of the previous call, used to compute the spacing to the current one.
        /// </summary>
        private long _lastInTime;
        private long _lastOutTime;
        private bool _hasLast;

        private readonly StringBuilder _sb;
        public readonly List<TimeInfo> TimeInfos;

        public OutLogger(DiagnosticManager diagnosticManager)
        {
            _delta = new MinMaxAverage("Delta");
            _inDiff = new MinMaxAverage("In");
            _outDiff = new MinMaxAverage("Out");
            _diagnosticManager = diagnosticManager;
            _sb = new StringBuilder(250);
            TimeInfos = new List<TimeInfo>();
        }

        /// <summary>
        /// Timestamps are in ticks: outTime is when the line left the queue and sentTime is when it
        /// was sent.
        /// </summary>
        public void OnFrame(PixelLineWithTimestamp pixelLine, long outTime, long sentTime)
        {
            Fps.Increase();

            var inTime = pixelLine.InTime;
            // Input-to-output delay for this line, e.g. in 1,000 and out 26,000 gives 25,000 ticks
            // (2.5 ms).
            var delta = outTime - inTime;
            _delta.Add(delta);

            // Transfer time is stored per entry only; it is not part of the printed summary.
            var transferTime = sentTime - outTime;
            // Spacing can be computed only once a previous call has stored its timestamps.
            if (_hasLast)
            {
                var inDiff = inTime - _lastInTime;
                var outDiff = outTime - _lastOutTime;
                _inDiff.Add(inDiff);
                _outDiff.Add(outDiff);

                if (_diagnosticManager.DiagnosticsIsRunning)
                {
                    TimeInfos.Add(new TimeInfo
                    {
                        FrameNumber = pixelLine.FrameNumber,
                        In = inTime,
                        CameraProcessTime = pixelLine.CameraProcessTime,
                        CameraDeltaToPreviousFrame = pixelLine.CameraDeltaToPreviousFrame,
                        InDiff = (int) inDiff,
                        OutDiff = (int) outDiff,
                        Delta = (int) delta,
                        TransferTime = (int) transferTime
                    });    
                }
            }
            else if (_diagnosticManager.DiagnosticsIsRunning)
            {
                // This branch runs on the first call only, so that entry records its spacing as 0.
                TimeInfos.Add(new TimeInfo
                {
                    FrameNumber = pixelLine.FrameNumber,
                    In = inTime,
                    CameraProcessTime = pixelLine.CameraProcessTime,
                    CameraDeltaToPreviousFrame = pixelLine.CameraDeltaToPreviousFrame,
                    InDiff = 0,
                    OutDiff = 0,
                    Delta = (int) delta,
                    TransferTime = (int) transferTime
                });
            }
            
            // The summary prints the delay, input spacing and output spacing as minimum < average
            // < maximum.
            if (Fps.ElapsedMs > PrintIntervalMs)
            {
                _sb.Clear();
                _sb.Append("Out ");
                _sb.Append(Fps.FrameCount);
                _sb.Append(" frames at ");
                _sb.Append((int) Fps.Actual);
                _sb.Append(" fps (");
                _delta.Format(_sb);
                _sb.Append(", ");
                _inDiff.Format(_sb);
                _sb.Append(", ");
                _outDiff.Format(_sb);
                _sb.Append(')');
                Console.WriteLine(_sb);
                Fps.Reset();
                _delta.Reset();
                _inDiff.Reset();
                _outDiff.Reset();
                _hasLast = false;
            }

            // Stored at the end so that the next call measures its spacing from this line.
            _lastInTime = inTime;
            _lastOutTime = outTime;
            _hasLast = true;
        }

        public void Reset()
        {
            TimeInfos.Clear();
        }
        
        public struct TimeInfo
        {
            // Frame ID
            public long FrameNumber { get; internal set; }

            public long In { get; set; }
            public int CameraProcessTime { get; set; }
            public int CameraDeltaToPreviousFrame { get; set; }
            public int InDiff { get; set; }
            public int OutDiff { get; set; }
            public int Delta { get; set; }
            public int TransferTime { get; set; }
        }

        /// <summary>
        /// Collects minimum, maximum, sum and count of tick values and formats them as minimum &lt;
        /// average &lt; maximum in milliseconds.
        /// </summary>
        private class MinMaxAverage
        {
            private readonly string _name;

            private long _min;
            private long _max;
            private long _sum;
            private int _count;

            public MinMaxAverage(string name)
            {
                _name = name;
                // Starting at int.MaxValue lets the first added value become the minimum.
                _min = int.MaxValue;
            }

            public void Add(long value)
            {
                _max = Math.Max(_max, value);
                _min = Math.Min(_min, value);
                _sum += value;
                _count++;
            }

            public void Reset()
            {
                _min = int.MaxValue;
                _max = 0;
                _sum = 0;
                _count = 0;
            }

            public void Format(StringBuilder sb)
            {
                sb.Append(_name);
                sb.Append(": ");
                sb.Append(ToMs(_min));
                // The average is left out when nothing was added, which avoids dividing by zero;
                // minimum and maximum are still printed.
                if (_count > 0)
                {
                    sb.Append(" < ");
                    // Integer division of the long sum drops the fraction of a tick before
                    // conversion.
                    sb.Append(ToMs(_sum / _count));
                }

                sb.Append(" < ");
                sb.Append(ToMs(_max));
            }

            /// <summary>
            /// Calls to ToMs inside this class use this overload: ticks are divided by 100 and
            /// truncated, then divided by 100, so 12,345 ticks gives 1.23 ms.
            /// </summary>
            private static double ToMs(long ticks)
            {
                return Math.Truncate(ticks / (TimeSpan.TicksPerMillisecond / (float) 100)) / 100;
            }
        }
    }
}
