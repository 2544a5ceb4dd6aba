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
            while(true)
            {
                (SendOrPostCallback callback, object state) item;
                lock(gate)
                {
                    while(queue.Count == 0)
                    {
                        if(operations <= 0)
                        {
                            return;
                        }
                        TimeSpan left = timeout - clock.Elapsed;
                        if(left <= TimeSpan.Zero)
                        {
                            throw new TimeoutException("The app did not become idle within " + timeout);
                        }
                        Monitor.Wait(gate, left);
                    }
                    item = queue.Dequeue();
                }
                item.callback(item.state);
            }
        }

        /// <summary>
        /// Runs what is queued, and what comes, for the given time.
        /// </summary>
        public void RunFor(int milliseconds)
        {
            Stopwatch clock = Stopwatch.StartNew();
            while(true)
            {
                (SendOrPostCallback callback, object state) item;
                lock(gate)
                {
                    while(queue.Count == 0)
                    {
                        int left = milliseconds - (int)clock.ElapsedMilliseconds;
                        if(left <= 0)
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
