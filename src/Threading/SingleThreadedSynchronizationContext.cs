/*
 * Runs posted callbacks on one worker thread taken from the thread pool. Other threads enqueue a
 * callback and set an auto-reset event; the worker wakes, drains the whole queue, then waits
 * again. Posts made from the worker itself run at once. Dispose sets the flag and signals once, so
 * the worker wakes, finishes the queue and leaves the loop.
 */
using System.Collections.Concurrent;

namespace Renvilia.IntelliPHP.LanguageServer.Threading
{
    /// <summary>
    /// Synchronization context providing single thread synchronization.
    /// </summary>
    public class SingleThreadedSynchronizationContext : SynchronizationContext, IDisposable
    {
        private int _disposed;
        private int _selfThreadId;

        readonly ConcurrentQueue<(SendOrPostCallback, object?)> _tasks = new ConcurrentQueue<(SendOrPostCallback, object?)>();
        readonly AutoResetEvent _signal = new AutoResetEvent(false);

        public SingleThreadedSynchronizationContext()
        {
            ThreadPool.QueueUserWorkItem((o) =>
            {
                _selfThreadId = Thread.CurrentThread.ManagedThreadId;

                var context = (SingleThreadedSynchronizationContext)o!;
                // Current on the worker, so the task scheduler can run a waited task inline.
                SetSynchronizationContext(context);
                while (_disposed == 0)
                {
                    context._signal.WaitOne();   // wait for a signal
                    // The whole queue is drained because several Set calls made before the worker
                    // wakes collapse into one signal.
                    while (context._tasks.TryDequeue(out var task))
                    {
                        // Exceptions from a callback are discarded, so one failing callback does
                        // not end the loop.
                        try
                        {
                            task.Item1(task.Item2);
                        }
                        catch
                        {

                        }
                    }
                }
            }, this);
        }

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _disposed, 1) == 0)
            {
                _signal.Set();
            }
        }

        public override void Post(SendOrPostCallback d, object? state)
        {
            if (d == null)
            {
                throw new ArgumentNullException(nameof(d));
            }

            // Running inline on the worker avoids queueing work behind the very loop that is
            // executing it.
            if (_selfThreadId == Thread.CurrentThread.ManagedThreadId)
            {
                d(state);
            }
            else
            {
                _tasks.Enqueue((d, state));
                _signal.Set();
            }
        }
    }
}
