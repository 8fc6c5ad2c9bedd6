namespace Renvilia.IntelliPHP.LanguageServer.Threading
{
    /// <summary>
    /// Extensions providing <see cref="TaskScheduler"/> methods for enqueuing arbitrary tasks.
    /// </summary>
    public static class ThreadingExtensions
    {
        /// <summary>
        /// Enqueues the work to be done on a given scheduler.
        /// </summary>
        /// <param name="scheduler">Destination synchronization context.</param>
        /// <param name="action">Function to be invoked on a destination thread.</param>
        /// <param name="cancellationToken">Optional cancellation token to interrupt the scheduled task.</param>
        /// <typeparam name="TResult">Return tpye of the <paramref name="action"/>.</typeparam>
        /// <returns>Task that will be finished after the function is evaluated on the destination thread.</returns>
        public static Task<TResult> InvokeAsync<TResult>(this TaskScheduler scheduler, Func<Task<TResult>> action, CancellationToken cancellationToken = default)
            => Task.Factory.StartNew(action, cancellationToken, TaskCreationOptions.None, scheduler).Unwrap();

        /// <summary>
        /// Enqueues the work to be done on a given scheduler.
        /// </summary>
        /// <param name="scheduler">Destination synchronization context.</param>
        /// <param name="action">Function to be invoked on a destination thread.</param>
        /// <param name="cancellationToken">Optional cancellation token to interrupt the scheduled task.</param>
        /// <typeparam name="TResult">Return tpye of the <paramref name="action"/>.</typeparam>
        /// <returns>Task that will be finished after the function is evaluated on the destination thread.</returns>
        public static Task<TResult> InvokeAsync<TResult>(this TaskScheduler scheduler, Func<TResult> action, CancellationToken cancellationToken = default)
            => scheduler.InvokeAsync(() => Task.FromResult(action()), cancellationToken);

        /// <summary>
        /// Enqueues the work to be done on a given scheduler.
        /// </summary>
        /// <param name="scheduler">Destination synchronization context.</param>
        /// <param name="action">Method to be invoked on a destination thread.</param>
        /// <param name="cancellationToken">Optional cancellation token to interrupt the scheduled task.</param>
        /// <returns>Task that will be finished after the method is evaluated on the destination thread.</returns>
        public static Task InvokeAsync(this TaskScheduler scheduler, Action action, CancellationToken cancellationToken = default)
            => Task.Factory.StartNew(action, cancellationToken, TaskCreationOptions.None, scheduler);
    }
}
