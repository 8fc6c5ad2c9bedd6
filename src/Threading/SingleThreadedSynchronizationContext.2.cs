/*
 * Runs posted callbacks one at a time on a single pool thread that it claims in the constructor.
 * Post queues a callback and signals that thread, which empties the whole queue each time it
 * wakes. A Post made from that thread runs the callback at once.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;

namespace Renvilia.IntelliPHP.LanguageServer.Threading
{
    public class SingleThreadedSynchronizationContext : SynchronizationContext, IDisposable
    {
        int _disposed;
        int _selfThreadId;
        private readonly ConcurrentQueue<(SendOrPostCallback d, object state)> _tasks = new ConcurrentQueue<(SendOrPostCallback d, object state)>();
        private readonly AutoResetEvent _signal = new AutoResetEvent(false);

        public SingleThreadedSynchronizationContext()
        {
            ThreadPool.QueueUserWorkItem(state =>
            {
                _selfThreadId = Thread.CurrentThread.ManagedThreadId;
                var @this = (SingleThreadedSynchronizationContext)state;
                // With this context installed on the worker, awaits inside callbacks resume
                // through Post on the same thread.
                SetSynchronizationContext(@this);

                while (_disposed == 0)
                {
                    _signal.WaitOne();

                    // The queue is emptied in full because AutoResetEvent merges several Set calls
                    // into one wake-up.
                    while (_tasks.TryDequeue(out var t))
                    {
                        // Exceptions are swallowed so that one failing callback does not stop the
                        // loop.
                        try { t.d(t.state); } catch { }
                    }
                }
            }, this);
        }

        public void Dispose()
        {
            // Exchange lets only the first Dispose wake the worker, which runs the queued
            // callbacks, then sees the flag and exits.
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _signal.Set();
            }
        }

        /// <summary>
        /// Calls asynchronously.
        /// </summary>
        public override void Post(SendOrPostCallback d, object state)
        {
            if (d == null) throw new ArgumentNullException(nameof(d));

            if (_selfThreadId == Thread.CurrentThread.ManagedThreadId)
            {
                d(state); return;
            }

            _tasks.Enqueue((d, state));

            _signal.Set();
        }
    }
}
