/*
 * One-shot timer that invokes the callback once after timeoutMs on the default scheduler, unless
 * cancelled first.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Pelvevex
{
    internal sealed class Timer : CancellationTokenSource, IDisposable
    {
        internal Timer(int timeoutMs, Action callback)
        {
            // NotOnCanceled drops the callback when Dispose cancels the delay; the callback is
            // passed as state and cast back.
            Task.Delay(timeoutMs, Token)
                .ContinueWith((t, s) => ((Action)s).Invoke(), callback,
                              CancellationToken.None,
                              TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.NotOnFaulted,
                              TaskScheduler.Default);
        }

        /// <summary>
        /// Restating IDisposable makes using blocks call this method, which cancels the pending
        /// delay.
        /// </summary>
        public void Dispose()
        {
            Cancel();
        }
    }
}
