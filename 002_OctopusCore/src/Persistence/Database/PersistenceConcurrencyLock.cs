/*
 * Serialises work behind a single-slot SemaphoreSlim: Acquire or AcquireAsync waits for the slot
 * and returns a releaser whose Dispose frees it, so callers hold the lock inside a using block.
 */
namespace Octopus.Core.Persistence.Database
{
    public class PersistenceConcurrencyLock : IPersistenceConcurrencyLock
    {
        readonly SemaphoreSlim semaphore = new SemaphoreSlim(1,1);
        public IDisposable Acquire()
        {
            // Not reentrant: a holder that calls Acquire again blocks, because the only slot is
            // already taken.
            semaphore.Wait();
            return new LockReleaser(semaphore);
        }

        public async Task<IDisposable> AcquireAsync(CancellationToken cancellationToken)
        {
            // If cancellation fires while waiting, this throws before any releaser exists, so
            // there is nothing to release.
            await semaphore.WaitAsync(cancellationToken);
            return new LockReleaser(semaphore);
        }

        class LockReleaser : IDisposable
        {
            readonly SemaphoreSlim semaphore;

            public LockReleaser(SemaphoreSlim semaphore)
            {
                this.semaphore = semaphore;
            }

            public void Dispose()
            {
                semaphore.Release();
            }
        }
    }
}
