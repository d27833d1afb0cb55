/*
 * Limits concurrency per bucket: each instance owns a SemaphoreSlim sized by TotalSlots, Wait
 * takes one slot, and disposing the returned lease releases it.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace CalvaDor.Web.Infrastructure.RateLimiting
{
    public abstract class RateLimitingBucket : IRateLimitingBucket, IDisposable
    {
        private readonly Lazy<SemaphoreSlim> semaphore;

        protected RateLimitingBucket()
        {
            Name = GetType().Name;
            // Lazy, so the virtual TotalSlots is read after subclass constructors have set their
            // fields, not inside this constructor.
            semaphore = new Lazy<SemaphoreSlim>(() => new SemaphoreSlim(TotalSlots, TotalSlots));
        }

        public virtual int TotalSlots { get; } = 32;

        public string Name { get; }
        public virtual bool IsDefaultBucket => false;

        public int AvailableSlots => semaphore.Value.CurrentCount;

        public async Task<IDisposable> Wait(CancellationToken cancellationToken)
        {
            // Waits asynchronously until a slot frees up; cancellation ends the wait with an
            // exception and no slot taken.
            await semaphore.Value.WaitAsync(cancellationToken);

            return new Lease(this);
        }

        private void Return()
        {
            semaphore.Value.Release();
        }

        public void Dispose()
        {
            // Skips disposal when no caller ever created the semaphore.
            if (semaphore.IsValueCreated) semaphore.Value.Dispose();
        }

        private class Lease : IDisposable
        {
            private readonly RateLimitingBucket bucket;

            public Lease(RateLimitingBucket bucket)
            {
                this.bucket = bucket;
            }

            public void Dispose()
            {
                bucket.Return();
            }
        }
    }
}
