/*
 * Tracks analysed objects: each OnFrame call updates queue-size minimum, maximum and total and a
 * sum of processing ticks for the current window. Once the window passes the print interval it
 * prints a count, the queue range and average processing time, then resets the window. While
 * diagnostics run, each call is also kept in LogInfos, which DiagnosticManager.Reset clears but
 * Save does not write.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Jallavia.Hardware.Device.Diagnostic
{
    public class ObjectLogger : AbstractLogger
    {
        private readonly DiagnosticManager _diagnosticManager;

        private int _minQueueSize;
        private int _maxQueueSize;
        private int _totalQueueSize;
        private long _sumPredictionTicks;
        
        private readonly StringBuilder _sb;

        public ObjectLogger(DiagnosticManager diagnosticManager)
        {
            _diagnosticManager = diagnosticManager;
            _minQueueSize = int.MaxValue;
            _sb = new StringBuilder(250);
            LogInfos = new List<LogInfo>();
        }
        
        public List<LogInfo> LogInfos { get; }

        /// <summary>
        /// The object number is stored in the FrameNumber field of each entry.
        /// </summary>
        public void OnFrame(long objectNumber, int queueSize, long elapsedTicks)
        {
            if (_diagnosticManager.DiagnosticsIsRunning)
            {
                // Kept only while a diagnostic file is set; queue size is narrowed to ushort and
                // ticks to int.
                LogInfos.Add(new LogInfo
                {
                    FrameNumber = objectNumber,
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
                // The count is read once so the average queue size and processing time use the
                // same divisor.
                var frames = Fps.FrameCount;
                _sb.Clear();
                _sb.Append("Object ");
                // Unlike the other loggers, this summary gives a count of analysed objects and no
                // rate.
                _sb.Append(Fps.FrameCount);
                _sb.Append(" analysed (Object queue: ");
                _sb.Append(_minQueueSize);
                _sb.Append(" < ");
                _sb.Append(Rate(_totalQueueSize, frames));
                _sb.Append(" < ");
                _sb.Append(_maxQueueSize);
                _sb.Append(", Processing time: ");
                // Average processing ticks per object shown in milliseconds with two truncated
                // decimals.
                _sb.Append(RateMs(_sumPredictionTicks, frames));
                _sb.Append(')');
                Console.WriteLine(_sb);
                // Clearing the counter and all window figures makes the next summary cover only
                // later objects.
                Fps.Reset();
                _minQueueSize = int.MaxValue;
                _maxQueueSize = 0;
                _totalQueueSize = 0;
                _sumPredictionTicks = 0;
            }
        }

        /// <summary>
        /// Removes recorded entries; window figures are reset only after a printed summary.
        /// </summary>
        public void Reset()
        {
            LogInfos.Clear();
        }
        
        public struct LogInfo
        {
            public long FrameNumber { get; set; }
            public ushort QueueSize { get; set; }
            public int PredictionTime { get; internal set; }
        }
    }
}
