/*
 * Runs the blocks of a work item on the calling thread plus threads−1 background worker threads.
 * Apply publishes the work and block count, then joins a barrier. Once every participant arrives,
 * each thread claims blocks by atomically decrementing a shared index, and the thread that
 * finishes the last block sets the event Apply waits on. With no workers, Apply runs the blocks
 * inline on the caller. Dispose cancels the source, disposes the barrier and interrupts the
 * workers.
 */
namespace Jallavia.Breeze.Api.RealTime.Worker
{
    using System;
    using System.Collections.Generic;
    using System.Threading;

    public class RtWorkersWithBarrier : global::Jallavia.Breeze.Api.RealTime.Worker.IWorkers
    {
        private readonly int _threads;

        private readonly CancellationTokenSource _cancellationTokenSource = new();

        private int _blockIndex;

        private int _counter;

        private IWork _work;

        private readonly Barrier _barrier;

        private readonly Queue<Worker> _workers = new Queue<Worker>();

        /// <summary>
        /// The second argument is the spin count before the wait blocks.
        /// </summary>
        private readonly ManualResetEventSlim _waitFinished = new ManualResetEventSlim(false, 2047);

        public RtWorkersWithBarrier(int threads, Action<Exception> errorEventHandler)
        {
            _threads = threads;

            // The caller is the first participant and each worker adds one, so a barrier phase
            // completes only when Apply and every worker have arrived.
            _barrier = new Barrier(1);

            for (int thread = 1; thread < threads; thread++)
            {
                _barrier.AddParticipant();
                _workers.Enqueue(new Worker(this, errorEventHandler, thread));
            }
        }

        public int Threads => _threads;

        public int Count => _workers.Count;

        private class Worker
        {
            private readonly Thread thread;

            private bool working = true;

            public Worker(RtWorkersWithBarrier workers, Action<Exception> errorEventHandler, int index)
            {
                Index = index;

                thread = new(() =>
                {
                    try
                    {
                        while (workers.Working && working)
                        {
                            // Each loop pass is one barrier round, and WorkCounter adds up the
                            // blocks this thread ran.
                            WorkCounter += workers.WorkBlocks(index);
                        }
                    }
                    catch (ObjectDisposedException)
                    {
                    }
                    catch (ThreadInterruptedException)
                    {
                    }
                    catch (Exception exception)
                    {
                        // Barrier disposal and Interrupt end the loop quietly through the empty
                        // catches; any other exception goes to the handler.
                        errorEventHandler(exception);
                    }
                })
                {Priority = ThreadPriority.AboveNormal, Name = "RtWorker Thread " + index};
                thread.Start();
            }

            public int Index { get; }

            public long WorkCounter { get; private set; }

            public void Start()
            {
                thread.Start();
            }

            public void Stop()
            {
                working = false;
                // Interrupt wakes a thread that is blocked in the barrier wait.
                thread.Interrupt();
            }
        }

        private int WorkBlocks(int thread)
        {
            _barrier.SignalAndWait();
            var counter = 0;
            // Blocks are claimed from high to low (3 blocks give 2, 1, 0); racing threads can
            // drive the index negative, and those results are ignored.
            while (_blockIndex > 0)
            {
                int block = Interlocked.Decrement(ref _blockIndex);
                if (block >= 0)
                {
                    _work.Perform(thread, block);
                    counter++;
                    // _counter counts unfinished blocks, and whichever thread brings it to zero
                    // releases Apply.
                    if (Interlocked.Decrement(ref _counter) == 0)
                    {
                        _waitFinished.Set();
                    }
                }
            }

            return counter;
        }

        public void Apply(IWork work, int blocks)
        {
            // The event is reset before the new work is published so a set from the previous round
            // is not seen.
            _waitFinished.Reset();
            _work = work;
            _blockIndex = blocks;
            _counter = blocks;

            if (_workers.Count == 0)
            {
                for (var k = 0; k < blocks; k++)
                {
                    _work.Perform(0, k);
                }

                return;
            }

            WorkBlocks(0);
            // Cancellation from Dispose ends this wait with an OperationCanceledException.
            _waitFinished.Wait(_cancellationTokenSource.Token);
        }

        private bool Working => !_cancellationTokenSource.IsCancellationRequested;

        public void Dispose()
        {
            _cancellationTokenSource.Cancel();

            _barrier.Dispose();
            foreach (var worker in _workers.ToArray())
            {
                worker.Stop();
            }

            _workers.Clear();
        }
    }
}
