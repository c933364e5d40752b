/*
 * Runs evaluation jobs one at a time on a dedicated background thread, fed by an unbounded
 * blocking queue. Callers add jobs with QueueJob, which also resets a manual-reset event; the
 * worker sets it again once the queue is empty, so WaitOrThrow blocks until queued work has
 * drained. Each job is timed and reported to the diagnostic object logger.
 * StopAndWaitUntilFinished closes the queue so the loop ends, then joins the thread, and a failure
 * on the thread comes back to the caller through the ThrowIfExceptionHasOccurred and JoinOrThrow
 * calls.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Threading;
using Jallavia.Breeze.Api.Entry.Workflows;
using Jallavia.Breeze.Api.MultiCamera;
using Jallavia.Breeze.Api.RealTime.Evaluate;
using Jallavia.Breeze.Api.RealTime.Frames;
using Jallavia.Breeze.Api.Util.References;
using Jallavia.Breeze.Api.Util.Threads;
using Jallavia.Breeze.Api.Util.Type;
using Jallavia.Hardware.Device.Devices.Cameras;
using Jallavia.Hardware.Device.Diagnostic;

namespace Jallavia.Breeze.Api.RealTime
{
    public class EvaluateWorker
    {
        private readonly ExceptionHandlingThread _thread;
        private readonly BlockingCollection<EvaluateJob> _objectQueue = new BlockingCollection<EvaluateJob>();
        private long _objectNumber = 0;
        private readonly int _capacity;
        /// <summary>
        /// Starts signaled, so WaitOrThrow returns at once if nothing was ever queued.
        /// </summary>
        private readonly ManualResetEventSlim _waitFinished = new ManualResetEventSlim(true, 2047);
        /// <summary>
        /// Shared by QueueJob and the worker, so the empty-queue check and the signal cannot
        /// interleave with an add and its reset.
        /// </summary>
        private readonly object _waitLock = new object();

        public EvaluateWorker(Resolution resolution, ExceptionHandlingThread.ThreadExceptionCallback exceptionCallback, WorkflowInfo workflowInfo)
        {
            var objectLogger = DiagnosticManager.GetInstance().ObjectLogger;
            var stopwatch = new Stopwatch();
            _capacity = 0;
            _thread = new ExceptionHandlingThread(GetType().Name, () =>
            {
                try
                {
                    while (true)
                    {
                        // Blocks until a job arrives; once CompleteAdding has been called and the
                        // queue is empty it throws InvalidOperationException, which ends the loop.
                        var analyseJob = _objectQueue.Take();
                        stopwatch.Restart();
                        analyseJob.DoJob(resolution, workflowInfo);
                        // The post-increment numbers the first job 0, and the count reported is
                        // the backlog still waiting after this job.
                        objectLogger.OnFrame(_objectNumber++, _objectQueue.Count, stopwatch.Elapsed.Ticks);
                        // Set only once the queue is empty, so a waiter wakes when the queue
                        // has drained.
                        lock (_waitLock)
                        {
                            if (_objectQueue.Count == 0)
                            {
                                _waitFinished.Set();
                            }
                        }
                    }
                }
                catch (InvalidOperationException) when (_objectQueue.IsCompleted)
                {
                    // this must be because the collection has been closed so ignore it and go home
                }
                finally
                {
                    // Set on every exit, so a waiter is not left blocked after the thread stops.
                    _waitFinished.Set();
                }
            }, exceptionCallback);
            _thread.Start();
        }

        public void QueueJob(EvaluateJob analyseJob)
        {
            _waitFinished.Reset();
            _thread.ThrowIfExceptionHasOccurred();

            if (_capacity > 0 && _objectQueue.Count >= _capacity)
            {
                for (int i = 0; i < _objectQueue.Count / 2; i++)
                {
                    _objectQueue.Take();
                }
            }

            lock (_waitLock)
            {
                // Reset again under the lock, paired with the worker's check, so a Set from a
                // just-emptied queue cannot land after this add and wake a waiter early.
                _waitFinished.Reset();
                _objectQueue.Add(analyseJob);
            }
        }

        public void WaitOrThrow(CancellationToken token)
        {
            _thread.ThrowIfExceptionHasOccurred();
            // Returns after at most five minutes even if jobs remain, since the Wait result is not
            // checked; a cancelled token throws OperationCanceledException.
            _waitFinished.Wait(TimeSpan.FromMinutes(5), token);
        }

        public void StopAndWaitUntilFinished()
        {
            // Wakes the worker's blocking Take so it can finish the remaining jobs and exit.
            _objectQueue.CompleteAdding();
            _thread.JoinOrThrow();
        }
    }
}
