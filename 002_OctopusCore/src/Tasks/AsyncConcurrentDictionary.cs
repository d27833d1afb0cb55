/*
 * Wraps a plain Dictionary so that every read and write, including the async factory and update
 * callbacks, runs one at a time under a single SemaphoreSlim(1,1). Each public method passes its
 * work to an InCriticalSection overload, which waits on the semaphore, runs the work and releases
 * the semaphore in a finally block, so a callback that throws, or a cancellation, still leaves the
 * lock free.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Tasks
{
    public class AsyncConcurrentDictionary<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> inner = new();
        private readonly SemaphoreSlim semaphore = new(1, 1);

        /// <summary>
        /// The factory runs only when the key is absent and while the lock is held, so concurrent
        /// callers for one key never build two values, and a factory that throws stores nothing.
        /// Callbacks must not call back into this instance, because the semaphore is not reentrant.
        /// </summary>
        public async Task<TValue> GetOrAdd(TKey key, Func<CancellationToken, Task<TValue>> factoryFunc, CancellationToken cancellationToken)
        {
            return await InCriticalSection(async ct =>
            {
                if (inner.TryGetValue(key, out var item))
                    return item;
                item = await factoryFunc(cancellationToken);
                inner[key] = item;
                return item;
            }, cancellationToken);
        }

        /// <summary>
        /// Calls updateFunc with the stored value if the key exists, otherwise factoryFunc, and
        /// then stores whichever result came back.
        /// </summary>
        public async Task<TValue> AddOrUpdate(TKey key, Func<CancellationToken, Task<TValue>> factoryFunc,
            Func<TValue, CancellationToken, Task<TValue>> updateFunc, CancellationToken cancellationToken)
        {
            return await InCriticalSection(async ct =>
            {
                if (inner.TryGetValue(key, out var item))
                {
                    item = await updateFunc(item, cancellationToken);
                }
                else
                {
                    item = await factoryFunc(cancellationToken);
                }

                inner[key] = item;
                return item;
            }, cancellationToken);
        }

        public async Task<bool> Remove(TKey key, CancellationToken cancellationToken)
        {
            return await InCriticalSection(() =>
            {
                if (!inner.ContainsKey(key))
                    return false;
                inner.Remove(key);
                return true;
            }, cancellationToken);
        }

        public async Task<IReadOnlyCollection<KeyValuePair<TKey, TValue>>> ToArray(CancellationToken cancellationToken)
        {
            // Copies the pairs into a new array under the lock, so the caller gets a snapshot that
            // later writes cannot change.
            return await InCriticalSection(async ct => await Task.FromResult(inner.ToArray()), cancellationToken);
        }

        private async Task<T> InCriticalSection<T>(Func<CancellationToken, Task<T>> action, CancellationToken cancellationToken)
        {
            await semaphore.WaitAsync(cancellationToken);
            try
            {
                return await action(cancellationToken);
            }
            finally
            {
                semaphore.Release();
            }
        }

        private async Task<T> InCriticalSection<T>(Func<T> action, CancellationToken cancellationToken)
        {
            await semaphore.WaitAsync(cancellationToken);
            try
            {
                return action();
            }
            finally
            {
                semaphore.Release();
            }
        }
    }
}
