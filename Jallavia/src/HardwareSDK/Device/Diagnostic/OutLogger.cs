/*
 * Measures timing for each output pixel line. It takes the latency from input to output, the
 * transfer time from output to send, and the gaps between consecutive input and output times.
 * Delta and the two gaps feed separate min/average/max accumulators. Once more than five seconds
 * have passed since the first counted frame, all three are printed on one console line and reset.
 * While diagnostics are running, each frame is also recorded as a TimeInfo, with both gaps set to
 * 0 until a previous frame's times exist. The last input and output times are kept between calls
 * to compute the next gaps.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Jallavia.HardwareSDK.Device.Devices.Cameras;
using Jallavia.HardwareSDK.Device.Util;

namespace Jallavia.HardwareSDK.Device.Diagnostic
{
    public class OutLogger(DiagnosticManager diagnosticManager) : AbstractLogger
    {
        /// <summary>
        /// Each accumulator's name prefixes its part of the printed summary.
        /// </summary>
        private readonly MinMaxAverage _delta = new("Delta");
        private readonly MinMaxAverage _inDiff = new("In");
        private readonly MinMaxAverage _outDiff = new("Out");
        private readonly DiagnosticManager _diagnosticManager = diagnosticManager;

        private long _lastInTime;
        private long _lastOutTime;
        /// <summary>
        /// False only before the first frame has been seen, so no gaps can be computed yet.
        /// </summary>
        private bool _hasLast;

        private readonly StringBuilder _sb = new(250);
        public readonly List<TimeInfo> TimeInfos = [];


        public void OnFrame(PixelLineWithTimestamp pixelLine, long outTime, long sentTime)
        {
            Fps.Increase();

            long inTime = pixelLine.InTime;

            // Delta is the time a line spent between input and output; transferTime is the time
            // from output until it was sent.
            long delta = outTime - inTime;
            long transferTime = sentTime - outTime;

            _delta.Add(delta);

            // Gaps need a previous frame. For example, input times 1,000 then 1,400 give an InDiff
            // of 400 on the second frame.
            if (_hasLast)
            {
                long inDiff = inTime - _lastInTime;
                long outDiff = outTime - _lastOutTime;

                _inDiff.Add(inDiff);
                _outDiff.Add(outDiff);

                // Recorded only while diagnostics are running; the statistics above are updated
                // either way.
                if (_diagnosticManager.DiagnosticsIsRunning)
                {
                    TimeInfos.Add(new TimeInfo
                    {
                        FrameNumber = pixelLine.FrameNumber,
                        In = inTime,
                        CameraProcessTime = pixelLine.CameraProcessTime,
                        CameraDeltaToPreviousFrame = pixelLine.CameraDeltaToPreviousFrame,
                        InDiff = (int)inDiff,
                        OutDiff = (int)outDiff,
                        Delta = (int)delta,
                        TransferTime = (int)transferTime,
                    });
                }
            }
            else if (_diagnosticManager.DiagnosticsIsRunning)
            {
                // The first frame has no previous times, so its gaps are stored as 0 and the
                // accumulators skip them.
                TimeInfos.Add(new TimeInfo
                {
                    FrameNumber = pixelLine.FrameNumber,
                    In = inTime,
                    CameraProcessTime = pixelLine.CameraProcessTime,
                    CameraDeltaToPreviousFrame = pixelLine.CameraDeltaToPreviousFrame,
                    InDiff = 0,
                    OutDiff = 0,
                    Delta = (int)delta,
                    TransferTime = (int)transferTime,
                });
            }

            // Checked after this frame is counted, so the summary includes it.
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

            // Stored after the print check, so the next call measures its gaps from this frame.
            _lastInTime = inTime;
            _lastOutTime = outTime;
            _hasLast = true;
        }

        public void Reset()
        {
            TimeInfos.Clear();
        }
        // ReSharper disable once MemberCanBePrivate.Global
        public struct TimeInfo
        {
            // ReSharper disable once UnusedMember.Global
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
        /// Accumulates min, max, sum and count of tick values and formats them as "name: min &lt;
        /// avg &lt; max" in milliseconds.
        /// </summary>
        private class MinMaxAverage(string name)
        {
            private readonly string _name = name;
            /// <summary>
            /// Starts at int.MaxValue so the first added value becomes the minimum.
            /// </summary>
            private long _min = int.MaxValue;
            private long _max;
            private long _sum;
            private int _count;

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
                // The average appears only when values exist, which avoids dividing by a zero
                // count. The min and max are printed either way.
                if (_count > 0)
                {
                    sb.Append(" < ");
                    // The sum and count are both integers, so the division truncates to whole
                    // ticks before conversion.
                    sb.Append(ToMs(_sum / _count));
                }
                sb.Append(" < ");
                sb.Append(ToMs(_max));
            }

            /// <summary>
            /// This overload is found before the inherited ToMs, so these figures show two
            /// decimals: 123,456 ticks gives 12.34.
            /// </summary>
            private static double ToMs(long ticks)
            {
                return MathF.Truncate(ticks / 10_000f * 100.0f) / 100.0f;
            }
        }
    }
}
