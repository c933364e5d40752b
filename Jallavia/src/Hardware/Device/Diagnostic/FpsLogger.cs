/*
 * Tracks prediction frames: each OnFrame call updates queue-size minimum, maximum and total and a
 * sum of processing ticks for the current window. Once the window passes the print interval it
 * prints a summary with the frame rate, queue range and average processing time, then starts a new
 * window. While diagnostics run, each frame's number, queue size and ticks are kept in LogInfos
 * for DiagnosticManager.Save.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Jallavia.Hardware.Device.Diagnostic
{
    public class FpsLogger : AbstractLogger
    {
        private readonly DiagnosticManager _diagnosticManager;

        private int _minQueueSize;
        private int _maxQueueSize;
        private int _totalQueueSize;
        /// <summary>
        /// Summed in a long so that many frames of ticks can be added within one window.
        /// </summary>
        private long _sumPredictionTicks;
        
        private readonly StringBuilder _sb;

        public FpsLogger(DiagnosticManager diagnosticManager)
        {
            _diagnosticManager = diagnosticManager;
            _minQueueSize = int.MaxValue;
            _sb = new StringBuilder(250);
            LogInfos = new List<LogInfo>();
            
        }
        
        public List<LogInfo> LogInfos { get; }

        /// <summary>
        /// The elapsedTicks value is summed for the average processing time and stored per frame as
        /// PredictionTime.
        /// </summary>
        public void OnFrame(long frameNumber, int queueSize, long elapsedTicks)
        {
            if (_diagnosticManager.DiagnosticsIsRunning)
            {
                // Kept only while a diagnostic file is set; queue size is narrowed to ushort and
                // ticks to int for each stored entry.
                LogInfos.Add(new LogInfo
                {
                    FrameNumber = frameNumber,
                    QueueSize = (ushort) queueSize,
                    PredictionTime = (int)elapsedTicks
                });
            }

            Fps.Increase();
            _maxQueueSize = Math.Max(_maxQueueSize, queueSize);
            _minQueueSize = Math.Min(_minQueueSize, queueSize);
            _totalQueueSize += queueSize;
            _sumPredictionTicks += elapsedTicks;

            // Print
            if (Fps.ElapsedMs > PrintIntervalMs)
            {
                _sb.Clear();
                _sb.Append("Predicted ");
                _sb.Append(Fps.FrameCount);
                _sb.Append(" frames at ");
                _sb.Append((int) Fps.Actual);
                _sb.Append(" fps (Queue: ");
                _sb.Append(_minQueueSize);
                _sb.Append(" < ");
                _sb.Append(Rate(_totalQueueSize, Fps.FrameCount));
                _sb.Append(" < ");
                _sb.Append(_maxQueueSize);
                _sb.Append(", Processing time: ");
                // Average ticks per frame shown in milliseconds, e.g. 50,000 ticks over 4 frames
                // prints 1.25.
                _sb.Append(RateMs(_sumPredictionTicks, Fps.FrameCount));
                _sb.Append(')');
                Console.WriteLine(_sb);
                // Resetting here makes each summary cover only the frames since the previous one.
                Fps.Reset();
                _minQueueSize = int.MaxValue;
                _maxQueueSize = 0;
                _totalQueueSize = 0;
                _sumPredictionTicks = 0;
            }
        }

        /// <summary>
        /// Clears recorded entries only; the window figures are reset after each printed summary.
        /// </summary>
        public void Reset()
        {
            LogInfos.Clear();
        }
        
        public struct LogInfo
        {
            public long FrameNumber { get; set; }
            public ushort QueueSize { get; set; }
            
            /// <summary>
            /// Holds the frame's elapsed ticks, read by DiagnosticManager.Save and written out in
            /// milliseconds.
            /// </summary>
            public int PredictionTime { get; internal set; }
        }
    }
}
