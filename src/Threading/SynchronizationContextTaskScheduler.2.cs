/*
 * Adapts a SynchronizationContext into a TaskScheduler, so tasks run wherever that context's Post
 * runs them. It also adds InvokeAsync helpers that start work on a given scheduler.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace Renvilia.IntelliPHP.LanguageServer.Threading
{
    public sealed class SynchronizationContextTaskScheduler : TaskScheduler
    {
        private readonly ConcurrentQueue<Task> _tasks;
        private readonly SynchronizationContext _context;

        public SynchronizationContextTaskScheduler(SynchronizationContext context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));
            _tasks = new ConcurrentQueue<Task>();
        }

        protected override void QueueTask(Task task)
        {
            _tasks.Enqueue(task);
            // Each Post callback dequeues one task instead of capturing the one just queued, so
            // tasks run in queue order when the callbacks run in posting order.
            _context.Post(_ =>
            {
                if (_tasks.TryDequeue(out var task))
                {
                    TryExecuteTask(task);
                }
            }, null);
        }

        /// <summary>
        /// A task may run inline only when the caller is already on the wrapped context; otherwise
        /// it waits for its queued callback.
        /// </summary>
        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued) =>
            _context == SynchronizationContext.Current && TryExecuteTask(task);

        public override int MaximumConcurrencyLevel => 1;
    }

    public static class ThreadingExtensions
    {
        public static Task<TResult> InvokeAsync<TResult>(this TaskScheduler scheduler, Func<Task<TResult>> func, CancellationToken token = default)
        {
            // Unwrap makes the returned task finish when func's task finishes, not when func
            // merely returns it.
            return Task.Factory.StartNew(func, token, TaskCreationOptions.None, scheduler).Unwrap();
        }

        public static Task<TResult> InvokeAsync<TResult>(this TaskScheduler scheduler, Func<TResult> func, CancellationToken token = default)
        {
            // func runs synchronously on the scheduler, and its result or exception passes into
            // the unwrapped task.
            return Task.Factory.StartNew(() => Task.FromResult(func()), token, TaskCreationOptions.None, scheduler).Unwrap();
        }

        public static Task InvokeAsync(this TaskScheduler scheduler, Action func, CancellationToken token = default)
        {
            return Task.Factory.StartNew(func, token, TaskCreationOptions.None, scheduler);
        }
    }
}
