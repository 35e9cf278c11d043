/*
 * Exposes a process's exit as a Task, so callers can wait for it with cancellation.
 */
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;

namespace OBDALIA.MetaTrader.Extensions
{
    public static class ProcessExtensions
    {
        public static Task WaitForExitAsync(this Process process, CancellationToken cancellationToken = default(CancellationToken))
        {
            var tcs = new TaskCompletionSource<object>();
            // Exited is raised only when this is true.
            process.EnableRaisingEvents = true;

            process.Exited += (sender, args) => tcs.TrySetResult(null);
            // Covers a process that exited before the handler was attached; TrySetResult lets
            // either path complete the task, and only the first one counts.
            if (process.HasExited) tcs.TrySetResult(null);
            if (cancellationToken != default(CancellationToken)) {
                // Cancelling only cancels the returned task; the process keeps running.
                cancellationToken.Register(() => tcs.TrySetCanceled());
            }

            return tcs.Task;
        }
    }
}
