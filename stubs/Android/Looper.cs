// Stands in for the Android platform: the main thread's Looper, as a single-threaded
// SynchronizationContext that the driver runs on its own thread.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;

namespace Android.StandIn
{
    /// <summary>
    /// Activity code and every callback run here; await continuations come back here. Async void
    /// methods are counted through OperationStarted and OperationCompleted.
    /// </summary>
    sealed class Looper : SynchronizationContext
    {
        readonly object gate = new object();
        readonly Queue<(SendOrPostCallback callback, object state)> queue = new Queue<(SendOrPostCallback, object)>();
        int operations;

        public override void Post(SendOrPostCallback d, object state)
        {
            lock(gate)
            {
                queue.Enqueue((d, state));
                Monitor.PulseAll(gate);
            }
        }

        public override SynchronizationContext CreateCopy() => this;

        public override void OperationStarted()
        {
            lock(gate)
            {
                operations++;
            }
        }

        public override void OperationCompleted()
        {
            lock(gate)
            {
                operations--;
                Monitor.PulseAll(gate);
            }
        }

        /// <summary>
        /// Runs the queue until nothing is queued and no async void method is still running.
        /// </summary>
        public void RunUntilIdle(TimeSpan timeout)
        {
            Stopwatch clock = Stopwatch.StartNew();
            Run(() =>
            {
                if(operations <= 0)
                {
                    return TimeSpan.Zero;
                }
                TimeSpan left = timeout - clock.Elapsed;
                return left > TimeSpan.Zero ? left : throw new TimeoutException("The app did not become idle within " + timeout);
            });
        }

        /// <summary>
        /// Runs what is queued, and what comes, for the given time.
        /// </summary>
        public void RunFor(int milliseconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            Run(() => TimeSpan.FromMilliseconds(milliseconds) - clock.Elapsed);
        }

        /// <summary>
        /// Runs the queued callbacks in turn. While nothing is queued it waits as long as wait
        /// answers; an answer of zero or less ends the run.
        /// </summary>
        void Run(Func<TimeSpan> wait)
        {
            while(true)
            {
                (SendOrPostCallback callback, object state) item;
                lock(gate)
                {
                    while(queue.Count == 0)
                    {
                        TimeSpan left = wait();
                        if(left <= TimeSpan.Zero)
                        {
                            return;
                        }
                        Monitor.Wait(gate, left);
                    }
                    item = queue.Dequeue();
                }
                item.callback(item.state);
            }
        }
    }
}
