/*
 * Checks that waiting from the worker thread on a task still queued there runs that task inline
 * instead of deadlocking. The first task blocks on the gate until the second is queued, then waits
 * on it.
 */
using Renvilia.IntelliPHP.LanguageServer.Threading;
using Xunit;

namespace IntelliPHP.Tests;

public class ThreadingTests
{
    [Fact]
    public void Waiting_on_the_worker_for_a_queued_task_runs_it_inline()
    {
        using var context = new SingleThreadedSynchronizationContext();
        var scheduler = new SynchronizationContextTaskScheduler(context);
        using var gate = new ManualResetEventSlim();
        Task? queued = null;
        var waiting = scheduler.InvokeAsync(() => { gate.Wait(); queued!.Wait(); });
        queued = scheduler.InvokeAsync(() => { });
        gate.Set();
        Assert.True(waiting.Wait(5000));
    }
}
