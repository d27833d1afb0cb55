using System;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Threading
{
    public class SingleResultProcess<T> where T : class
    {
        private readonly SemaphoreSlim @lock = new SemaphoreSlim(1, 1);
        private T result;

        // Keeps track of wether this process has successfully completed without cancellation
        public bool IsCompleted { get; private set; }

        public async Task<T> Perform(Func<CancellationToken, Task<T>> workerTask, Action logAction,
            CancellationToken cancellationToken)
        {
            if (IsCompleted)
                return result;

            // The zero-timeout attempt fails only when another caller holds the lock, so logAction
            // runs only for callers that actually have to wait.
            if (!await @lock.WaitAsync(TimeSpan.FromMilliseconds(0), cancellationToken))
            {
                logAction();

                // Ensure we get a lock onto the process. This will block if there are concurrent processes and waits unit the
                // concurrent process is completed/cancelled/error.
                await @lock.WaitAsync(cancellationToken);
            }

            try
            {
                // Checked again after taking the lock, so a caller that waited returns the result
                // of the run it waited on instead of running the worker again.
                if (IsCompleted)
                    return result;

                result = await workerTask(cancellationToken);
                // If cancellation arrives after the worker returns, IsCompleted stays false and
                // the next caller runs the worker again.
                cancellationToken.ThrowIfCancellationRequested();

                IsCompleted = true;
                
                return result;
            }
            finally
            {
                @lock.Release();
            }
        }
    }
}
