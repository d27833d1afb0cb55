/*
 * Computes a value once, on first request, and hands that same value to every later caller. Value
 * checks HasValue without locking, then checks again inside a semaphore so that only one caller
 * runs the factory. If the factory throws, HasValue stays false and the next call tries again.
 * AsyncLazy.Create builds instances either from a factory or from a value already known.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Infrastructure;

namespace Octopus.Core.Tasks
{
    public class AsyncLazy<T>(Func<CancellationToken, Task<T>> factoryFunc) : IAsyncLazy<T>
    {
        T value;
        readonly SemaphoreSlim semaphore = new SemaphoreSlim(1, 1);

        public bool HasValue { get; private set; }

        public async Task<T> Value(CancellationToken cancellationToken)
        {
            if (HasValue) return value;

            await semaphore.WaitAsync(cancellationToken);
            try
            {
                if (HasValue) return value;
                value = await factoryFunc(cancellationToken);
                HasValue = true;
                return value;
            }
            finally
            {
                semaphore.Release();
            }
        }
    }

    public static class AsyncLazy
    {
        public static AsyncLazy<TType> Create<TType>(Func<CancellationToken, Task<TType>> factoryFunc)
        {
            return new AsyncLazy<TType>(factoryFunc);
        }

        public static AsyncLazy<TType> Create<TType>(TType value)
        {
            return new AsyncLazy<TType>(async _ =>
            {
                await Task.CompletedTask;
                return value;
            });
        }
    }
}
