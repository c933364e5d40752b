/*
 * Tracks camera frames: each OnFrame call updates buffer-size minimum, maximum and total and a
 * missing-line sum for the current window, and prints one console summary once the window passes
 * the print interval. While the shared DiagnosticManager reports diagnostics running, each frame's
 * number and buffer size is also kept in LogInfos, which DiagnosticManager.Save later joins by
 * frame number.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Jallavia.Hardware.Device.Diagnostic
{
    public class CameraLogger : AbstractLogger
    {
        private readonly DiagnosticManager _diagnosticManager;

        /// <summary>
        /// The minimum starts at int.MaxValue so that the first frame's size always replaces it.
        /// </summary>
        private int _minBufferSize;
        private int _maxBufferSize;
        private int _totalBufferSize;

        private int _totalMissingLines;
        
        private readonly StringBuilder _sb;

        public CameraLogger(DiagnosticManager diagnosticManager)
        {
            _diagnosticManager = diagnosticManager;
            _minBufferSize = int.MaxValue;
            _sb = new StringBuilder(250);
            LogInfos = new List<LogInfo>();
        }

        public List<LogInfo> LogInfos { get; }
        
        /// <summary>
        /// Called once per camera frame; the window statistics are updated whether or not
        /// diagnostics are recording.
        /// </summary>
        public void OnFrame(long frameNumber, int bufferSize, int missingLines)
        {
            if (_diagnosticManager.DiagnosticsIsRunning)
            {
                // Entries are added only while a diagnostic file is set; the ushort cast keeps
                // only the low 16 bits of a larger buffer size.
                LogInfos.Add(new LogInfo
                {
                    FrameNumber = frameNumber,
                    BufferSize = (ushort) bufferSize
                });
            }
            
            Fps.Increase();
            _maxBufferSize = Math.Max(_maxBufferSize, bufferSize);
            _minBufferSize = Math.Min(_minBufferSize, bufferSize);
            _totalBufferSize += bufferSize;
            _totalMissingLines += missingLines;

            // Print
            if (Fps.ElapsedMs > PrintIntervalMs)
            {
                var frames = Fps.FrameCount;
                _sb.Clear();
                _sb.Append("Camera ");
                _sb.Append(frames);
                _sb.Append(" frames at ");
                _sb.Append((int) Fps.Actual);
                _sb.Append(" fps (Buffer: ");
                _sb.Append(_minBufferSize);
                _sb.Append(" < ");
                // The middle figure is the average buffer size per frame in this window, truncated
                // to two decimals.
                _sb.Append(Rate(_totalBufferSize, frames));
                _sb.Append(" < ");
                _sb.Append(_maxBufferSize);
                _sb.Append(", Missing lines: ");
                _sb.Append(_totalMissingLines);
                _sb.Append(')');
                Console.WriteLine(_sb);
                // Starts a new window after each summary, so every printed figure covers roughly
                // the last five seconds only.
                Clear();
            }
        }

        public void Clear()
        {
            Fps.Reset();
            _minBufferSize = int.MaxValue;
            _maxBufferSize = 0;
            _totalBufferSize = 0;
            
            _totalMissingLines = 0;
        }

        /// <summary>
        /// Clears only the recorded entries; the window statistics are left to Clear.
        /// </summary>
        public void Reset()
        {
            LogInfos.Clear();
        }

        public struct LogInfo
        {
            public long FrameNumber { get; set; }
            public ushort BufferSize { get; set; }
        }
    }
}
