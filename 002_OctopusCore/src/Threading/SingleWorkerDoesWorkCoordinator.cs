/*
 * Makes concurrent callers that ask for the same key share one run of the work. DoWork holds the
 * coordinator lock only long enough to find or create that key's SingleResultProcess. It then
 * calls Perform outside the lock, so different keys proceed in parallel, and afterwards drops the
 * entry once its process reports completion.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Threading
{
    public class SingleWorkerDoesWorkCoordinator<T> : ISingleWorkerDoesWorkCoordinator<T> where T : class
    {
        private readonly SemaphoreSlim @lock = new SemaphoreSlim(1, 1);

        private readonly Dictionary<string, SingleResultProcess<T>> activeProcesses =
            new Dictionary<string, SingleResultProcess<T>>();

        public async Task<T> DoWork(string key,
            Func<CancellationToken, Task<T>> workerTask,
            Action logAction,
            CancellationToken cancellationToken)
        {
            await @lock.WaitAsync(cancellationToken);

            SingleResultProcess<T>? workinginProgress;
            try
            {
                // A completed process is replaced rather than reused, so a call that arrives after
                // completion starts new work instead of returning the old result.
                if (!activeProcesses.TryGetValue(key, out workinginProgress) || workinginProgress.IsCompleted)
                {
                    workinginProgress = new SingleResultProcess<T>();
                    activeProcesses[key] = workinginProgress;
                }
            }
            finally
            {
                @lock.Release();
            }

            // Later callers for a key that is already running call logAction, wait, and then get
            // the cached result. If the work throws or is cancelled, nothing is cached and the
            // entry stays, so the next waiter runs its own workerTask.
            var result = await workinginProgress.Perform(workerTask, logAction, cancellationToken);

            await RemoveCompletedWorkFromCache(key, cancellationToken);

            return result;
        }

        private async Task RemoveCompletedWorkFromCache(string key, CancellationToken cancellationToken)
        {
            await @lock.WaitAsync(cancellationToken);
            try
            {
                if (activeProcesses.ContainsKey(key))
                {
                    if (activeProcesses[key].IsCompleted)
                    {
                        activeProcesses.Remove(key);
                    }
                }
            }
            finally
            {
                @lock.Release();
            }
        }
    }
}
