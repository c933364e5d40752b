/*
 * Gathers per-frame prediction statistics. Each OnFrame call advances the inherited frame counter
 * and updates a running min, max and total of queue size and a sum of processing ticks. Once more
 * than five seconds have passed since the first counted frame, it prints the frame count, rate,
 * queue range with its average, and the mean processing time. It then resets these aggregates in
 * place. While diagnostics are running, each frame is also appended to LogInfos, which only Reset
 * empties.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Jallavia.HardwareSDK.Device.Util;

namespace Jallavia.HardwareSDK.Device.Diagnostic;

public class FpsLogger(DiagnosticManager diagnosticManager) : AbstractLogger
{
    private readonly DiagnosticManager _diagnosticManager = diagnosticManager;
    public List<LogInfo> LogInfos { get; } = [];

    private int _minQueueSize = int.MaxValue;
    private int _maxQueueSize;
    private int _totalQueueSize;
    /// <summary>
    /// Summed in ticks; RateMs turns the sum into average milliseconds per frame when it is
    /// printed.
    /// </summary>
    private long _sumPredictionTicks;

    private readonly StringBuilder _sb = new(250);

    public void OnFrame(long frameNumber, int queueSize, long elapsedTicks)
    {
        if (_diagnosticManager.DiagnosticsIsRunning)
        {
            LogInfos.Add(new LogInfo
            {
                FrameNumber = frameNumber,
                QueueSize = (ushort)queueSize,
                PredictionTime = (int)elapsedTicks,
            });
        }

        Fps.Increase();
        _maxQueueSize = Math.Max(_maxQueueSize, queueSize);
        _minQueueSize = Math.Min(_minQueueSize, queueSize);
        _totalQueueSize += queueSize;
        _sumPredictionTicks += elapsedTicks;

        // Compared after counting the current frame, so that frame is part of the printed window.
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
            // For example, 250,000 ticks over 10 frames prints 2.5 ms per frame.
            _sb.Append(RateMs(_sumPredictionTicks, Fps.FrameCount));
            _sb.Append(')');
            Console.WriteLine(_sb);

            // Zeroing the count lets the next Increase restart the stopwatch. The min must return
            // to int.MaxValue so the next window's first value replaces it.
            Fps.Reset();
            _minQueueSize = int.MaxValue;
            _maxQueueSize = 0;
            _totalQueueSize = 0;
            _sumPredictionTicks = 0;
        }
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
        // ReSharper disable once UnusedMember.Global
        public ushort QueueSize { get; set; }
        // ReSharper disable once UnusedMember.Global
        public int PredictionTime { get; internal set; }
    }
}
