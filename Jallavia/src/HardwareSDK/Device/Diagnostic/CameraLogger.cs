/*
 * Gathers camera buffer statistics per frame. Each OnFrame call advances the inherited frame
 * counter and updates a running min, max and total of buffer size and missing lines. Once more
 * than five seconds have passed since the first counted frame, it prints one summary line and
 * Clear wipes those aggregates. While the diagnostic manager reports diagnostics running, each
 * frame is also kept in LogInfos until Reset empties it. Clear and Reset therefore act on separate
 * state.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Jallavia.HardwareSDK.Device.Util;

namespace Jallavia.HardwareSDK.Device.Diagnostic;

public class CameraLogger(DiagnosticManager diagnosticManager) : AbstractLogger
{
    private readonly DiagnosticManager _diagnosticManager = diagnosticManager;

    public List<LogInfo> LogInfos { get; } = [];

    /// <summary>
    /// Starts at int.MaxValue so the first frame's buffer size always becomes the minimum.
    /// </summary>
    private int _minBufferSize = int.MaxValue;
    private int _maxBufferSize;
    private int _totalBufferSize;
    private int _totalMissingLines;

    private readonly StringBuilder _sb = new(250);

    public void OnFrame(long frameNumber, int bufferSize, int missingLines)
    {
        if (_diagnosticManager.DiagnosticsIsRunning)
        {
            // The ushort cast keeps only the low 16 bits of a buffer size above 65,535 in an
            // unchecked context.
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

        // Checked after the current frame is counted, so the printed figures include it.
        if (Fps.ElapsedMs > PrintIntervalMs)
        {
            int frames = Fps.FrameCount;
            _sb.Clear();
            _sb.Append("Camera ");
            _sb.Append(frames);
            _sb.Append(" frames at ");
            _sb.Append((int) Fps.Actual);
            _sb.Append(" fps (Buffer: ");
            _sb.Append(_minBufferSize);
            _sb.Append(" < ");
            // Average buffer size to two decimals: a total of 30 over 4 frames prints 7.5.
            _sb.Append(Rate(_totalBufferSize, frames));
            _sb.Append(" < ");
            _sb.Append(_maxBufferSize);
            _sb.Append(", Missing lines: ");
            _sb.Append(_totalMissingLines);
            _sb.Append(')');
            Console.WriteLine(_sb);

            // Zeroing the counter makes the next Increase restart the stopwatch, which opens a
            // fresh five-second window.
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

    public void Reset()
    {
        LogInfos.Clear();
    }

    // ReSharper disable once MemberCanBePrivate.Global
    public struct LogInfo
    {
        // ReSharper disable once UnusedMember.Global
        public long FrameNumber { get; set; }

        public ushort BufferSize { get; set; }
    }
}
