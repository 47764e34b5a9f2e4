using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading;
using System.Threading.Tasks;

namespace Ixdalin.Ace.Api.Extensions
{
    /// <summary>
    /// Extensions for <see cref="Task"/>.
    /// </summary>
    [ExcludeFromCodeCoverage]
    public static class TaskExtensions
    {
        /// <summary>
        ///     Waits for Task to complete with cancellation support.
        /// </summary>
        /// <param name="task">
        ///     The task to which we want to add cancellation support.
        /// </param>
        /// <param name="cancellationToken">
        ///     The cancellation token to be applied to the task.
        /// </param>
        /// <returns>
        ///     A task that represents the unwrapped task with cancellation enabled.
        /// </returns>
        public static async Task WithCancellation(this Task task, CancellationToken cancellationToken)
        {
            // The tcs is only ever awaited if the task gets cancelled so we do not have to
            // suppress this "warning" as this would be wrong.
            var tcs = new TaskCompletionSource<bool>();

            // Cancellation completes tcs rather than the task itself, so the original task keeps
            // running after the caller stops waiting.
            using (cancellationToken.Register(state => ((TaskCompletionSource<bool>)state).TrySetResult(true), tcs))
            {
                object taskObject = task;

                // References are compared as objects because WhenAny returns the finished task,
                // and the two tasks differ in type.
                object winner = await Task.WhenAny(task, tcs.Task).ConfigureAwait(false);

                if (taskObject != winner)
                {
                    // Thrown when the token fired before the task finished; any later failure of
                    // the task goes unobserved here.
                    throw new OperationCanceledException(cancellationToken);
                }
            }

            // This actually unwraps potential exceptions rather than throwing the aggregate.
            await task.ConfigureAwait(false);
        }
    }
}
