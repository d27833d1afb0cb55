/*
 * Limits how many callers hold a slot at once with a SemaphoreSlim sized to maxConcurrent. Wait
 * and WaitAsync first try to take a slot without blocking. Only when none is free do they log once
 * that they are waiting, and then block until a slot frees or the token cancels. The returned
 * Releaser puts the slot back on its first Dispose.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Serilog;

namespace Octopus.Core.Threading
{
    /// <summary>
    /// Lets at most a fixed number of holders in at once; the rest wait in turn. Each Wait returns a
    /// handle that gives the slot back when disposed (once, however often it is disposed).
    /// </summary>
    public class Throttle : IThrottle
    {
        readonly string name;
        readonly int maxConcurrent;
        readonly ILogger logger;
        /// <summary>
        /// Initial and maximum counts both equal maxConcurrent, so releasing more slots than were
        /// taken would throw SemaphoreFullException. Releaser's once-only guard keeps each handle
        /// to a single release.
        /// </summary>
        readonly SemaphoreSlim semaphore;

        public Throttle(string name, int maxConcurrent, ILogger logger)
        {
            if (maxConcurrent < 1)
                throw new ArgumentOutOfRangeException(nameof(maxConcurrent), "A throttle needs at least one slot.");
            this.name = name;
            this.maxConcurrent = maxConcurrent;
            this.logger = logger;
            semaphore = new SemaphoreSlim(maxConcurrent, maxConcurrent);
        }

        /// <summary>
        /// CurrentCount is the number of free slots, so with 5 slots and 2 free this gives 3.
        /// </summary>
        public int InUse => maxConcurrent - semaphore.CurrentCount;

        public IDisposable Wait(CancellationToken cancellationToken, ITaskLog? taskLog = null)
        {
            // A zero timeout makes this a non-blocking attempt, so the waiting message is written
            // only when the caller really has to wait. A token that is already cancelled throws
            // here.
            if (!semaphore.Wait(0, cancellationToken))
            {
                ReportWaiting(taskLog);
                // If the token cancels while waiting, OperationCanceledException is thrown, no
                // slot is taken and there is nothing to release.
                semaphore.Wait(cancellationToken);
            }

            return new Releaser(semaphore);
        }

        public async Task<IDisposable> WaitAsync(CancellationToken cancellationToken, ITaskLog? taskLog = null)
        {
            if (!await semaphore.WaitAsync(0, cancellationToken))
            {
                ReportWaiting(taskLog);
                await semaphore.WaitAsync(cancellationToken);
            }

            return new Releaser(semaphore);
        }

        /// <summary>
        /// With 3 of 5 slots taken this reads "name: 3/5".
        /// </summary>
        public override string ToString() => $"{name}: {InUse}/{maxConcurrent}";

        void ReportWaiting(ITaskLog? taskLog)
        {
            logger.Debug("Waiting for a free slot in {ThrottleName}; all {MaxConcurrent} are in use", name, maxConcurrent);
            taskLog?.Info($"Waiting for a free slot in {name}; all {maxConcurrent} are in use");
        }

        sealed class Releaser(SemaphoreSlim semaphore) : IDisposable
        {
            int released;

            public void Dispose()
            {
                // Exchange sets the flag and returns the old value atomically. Of several Dispose
                // calls, even on different threads, only the first sees 0 and releases the slot.
                if (Interlocked.Exchange(ref released, 1) == 0)
                    semaphore.Release();
            }
        }
    }
}
