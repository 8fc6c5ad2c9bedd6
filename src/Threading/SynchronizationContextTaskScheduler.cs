/*
 * Adapts a SynchronizationContext into a TaskScheduler with a concurrency level of 1. Each queued
 * task goes into a FIFO queue, and one callback is posted per task; each callback dequeues and
 * runs the oldest task, so tasks run in queue order on the context.
 */
using System.Collections.Concurrent;

namespace Renvilia.IntelliPHP.LanguageServer.Threading
{
    /// <summary><see cref="TaskScheduler"/> that invokes tasks inside <see cref="SynchronizationContext"/>.</summary>
    public sealed class SynchronizationContextTaskScheduler : TaskScheduler
    {
        readonly ConcurrentQueue<Task> _tasks;
        readonly SynchronizationContext _context;

        public SynchronizationContextTaskScheduler(SynchronizationContext context)
        {
            _context = context ?? throw new ArgumentNullException(nameof(context));

            _tasks = new ConcurrentQueue<Task>();
        }

        protected override void QueueTask(Task task)
        {
            _tasks.Enqueue(task);
            _context.Post(_ =>
            {
                if (_tasks.TryDequeue(out var task))
                {
                    TryExecuteTask(task);
                }
            }, null);
        }

        protected override bool TryExecuteTaskInline(Task task, bool taskWasPreviouslyQueued)
            => _context == SynchronizationContext.Current && TryExecuteTask(task);

        public override int MaximumConcurrencyLevel => 1;

        protected override IEnumerable<Task> GetScheduledTasks() => _tasks;
    }
}
