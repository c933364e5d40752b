/*
 * Gathers statistics for analysed objects, following the same pattern as the frame loggers. Each
 * OnFrame call counts one object and updates a running min, max and total of queue size and a sum
 * of processing ticks. After more than five seconds since the first counted object, it prints the
 * count, queue range with its average, and the mean processing time, with no rate. It then resets
 * these aggregates. While diagnostics are running, every object is also appended to LogInfos until
 * Reset clears it.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Jallavia.HardwareSDK.Device.Util;

namespace Jallavia.HardwareSDK.Device.Diagnostic;

public class ObjectLogger(DiagnosticManager diagnosticManager) : AbstractLogger
{
    private readonly DiagnosticManager _diagnosticManager = diagnosticManager;

    public List<LogInfo> LogInfos { get; } = [];

    private int _minQueueSize = int.MaxValue;
    private int _maxQueueSize;
    private int _totalQueueSize;
    /// <summary>
    /// Summed in ticks across the window; the printed mean divides it by the object count.
    /// </summary>
    private long _sumPredictionTicks;

    private readonly StringBuilder _sb = new(250);

    public void OnFrame(long objectNumber, int queueSize, long elapsedTicks)
    {


        if (_diagnosticManager.DiagnosticsIsRunning)
        {
            LogInfos.Add(new LogInfo
            {
                FrameNumber = objectNumber,
                QueueSize = (ushort)queueSize,
                PredictionTime = (int)elapsedTicks,
            });
        }

        Fps.Increase();
        _maxQueueSize = Math.Max(_maxQueueSize, queueSize);
        _minQueueSize = Math.Min(_minQueueSize, queueSize);
        _totalQueueSize += queueSize;
        _sumPredictionTicks += elapsedTicks;

        if (Fps.ElapsedMs > PrintIntervalMs)
        {
            // The count is read once, so both averages use the same divisor.
            int frames = Fps.FrameCount;
            _sb.Clear();
            _sb.Append("Object ");
            _sb.Append(Fps.FrameCount);
            _sb.Append(" analysed (Object queue: ");
            _sb.Append(_minQueueSize);
            _sb.Append(" < ");
            // Average queue length to two decimals: a total of 9 over 4 objects prints 2.25.
            _sb.Append(Rate(_totalQueueSize, frames));
            _sb.Append(" < ");
            _sb.Append(_maxQueueSize);
            _sb.Append(", Processing time: ");
            _sb.Append(RateMs(_sumPredictionTicks, frames));
            _sb.Append(')');
            Console.WriteLine(_sb);

            // Restoring the minimum to int.MaxValue and zeroing the count makes the next object
            // start a new window.
            Fps.Reset();
            _minQueueSize = int.MaxValue;
            _maxQueueSize = 0;
            _totalQueueSize = 0;
            _sumPredictionTicks = 0L;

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
};
