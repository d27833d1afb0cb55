/*
 * Gives in-process mutual exclusion keyed by name, using one SemaphoreSlim(1,1) per name that
 * exists only while some caller waits on or holds it. Each acquire first takes a reference-counted
 * Handle from Mutexes and then waits on that handle's semaphore. A successful wait returns a
 * HeldLock that owns both the semaphore and the handle; a failed or thrown wait drops the
 * reference at once. HeldLock.Release frees the semaphore and then the reference, and the last
 * reference removes and disposes the entry.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Nito.Disposables;

namespace Octopus.Core.Threading;

public interface INodeWideNamedMutexProvider
{
    /// <summary>
    /// This is a default interface method, so it is reachable only through the interface type. With
    /// an infinite timeout a null result is not expected, and the returned disposable calls
    /// Release.
    /// </summary>
    async Task<IDisposable> AcquireAsync(string name, CancellationToken cancellationToken)
    {
        var result = await TryAcquireAsync(name, Timeout.InfiniteTimeSpan, cancellationToken);
        if (result == null)
            throw new InvalidOperationException("Failed to acquire lock despite providing an infinite timeout, this should not be possible");
        return new AnonymousDisposable(() => result.Release());
    }

    IDisposable Acquire(string name, CancellationToken cancellationToken)
    {
        var result = TryAcquire(name, Timeout.InfiniteTimeSpan, cancellationToken);
        if (result == null)
            throw new InvalidOperationException("Failed to acquire lock despite providing an infinite timeout, this should not be possible");
        return new AnonymousDisposable(() => result.Release());
    }

    Task<NodeWideNamedMutexProvider.HeldLock?> TryAcquireAsync(string name, TimeSpan timeout, CancellationToken cancellationToken);

    NodeWideNamedMutexProvider.HeldLock? TryAcquire(string name, TimeSpan timeout, CancellationToken cancellationToken);
}

public sealed class NodeWideNamedMutexProvider : INodeWideNamedMutexProvider
{
    readonly Mutexes namedMutexes = new();

    /// <summary>
    /// Each instance has its own name map, so two instances never exclude each other for the same
    /// name.
    /// </summary>
    [Obsolete("Please don't create new instances of this class. Get the singleton instance from the Autofac container, so that it exhibits the per-node behaviour.")]
    public NodeWideNamedMutexProvider()
    {
    }

    public async Task<HeldLock?> TryAcquireAsync(string name, TimeSpan timeout, CancellationToken cancellationToken)
    {
        // The handle is taken before waiting so the reference count covers waiters as well as the
        // holder, which keeps the semaphore from being disposed while someone waits on it.
        var handle = namedMutexes.Get(name);
        try
        {
            if (await handle.Semaphore.WaitAsync(timeout, cancellationToken))
                return new HeldLock(handle.Semaphore, handle);
        }
        catch
        {
            handle.Dispose();
            throw;
        }

        // This is reached when the timeout elapsed without the semaphore being acquired. Dropping
        // the reference here may remove the entry.
        handle.Dispose();

        return null;
    }

    public HeldLock? TryAcquire(string name, TimeSpan timeout, CancellationToken cancellationToken)
    {
        var handle = namedMutexes.Get(name);
        try
        {
            if (handle.Semaphore.Wait(timeout, cancellationToken))
                return new HeldLock(handle.Semaphore, handle);
        }
        catch
        {
            handle.Dispose();
            throw;
        }

        handle.Dispose();

        return null;
    }

    public class HeldLock
    {
        readonly SemaphoreSlim semaphore;
        readonly IDisposable handle;

        public HeldLock(SemaphoreSlim semaphore, IDisposable handle)
        {
            this.semaphore = semaphore;
            this.handle = handle;
        }

        public void Release()
        {
            // The semaphore is released before the reference is dropped, because dropping the last
            // reference disposes the semaphore.
            semaphore.Release();
            handle.Dispose();
        }
    }

    sealed class Mutexes
    {
        readonly Dictionary<string, Entry> mutexesByName = [];

        public Handle Get(string name)
        {
            SemaphoreSlim semaphore;
            lock (mutexesByName)
            {
                // Example: two callers of Get("A") leave refCount at 2. The first disposal drops
                // it to 1 and keeps the entry; the second drops it to 0 and removes and disposes
                // the entry. A later Get then creates a fresh entry.
                if (mutexesByName.TryGetValue(name, out var entry))
                {
                    entry.AddRef();
                }
                else
                {
                    entry = new();
                    mutexesByName.Add(name, entry);
                }

                semaphore = entry.Semaphore;
            }

            return new(semaphore, () =>
            {
                lock (mutexesByName)
                {
                    if (mutexesByName.TryGetValue(name, out var entry))
                    {
                        if (entry.ReleaseRef() == 0)
                        {
                            mutexesByName.Remove(name);
                            entry.Dispose();
                        }
                    }
                    else
                    {
                        throw new InvalidOperationException("Attempted to release a named mutex that doesn't exist.");
                    }
                }
            });
        }

        sealed class Entry : IDisposable
        {
            /// <summary>
            /// The count starts at 1 for the caller that created the entry in Get.
            /// </summary>
            int refCount = 1;
            public SemaphoreSlim Semaphore { get; } = new(1, 1);

            public int AddRef()
                => ++refCount;

            public int ReleaseRef()
                => --refCount;

            public void Dispose()
                => Semaphore.Dispose();
        }

        public sealed class Handle : IDisposable
        {
            readonly Action release;

            public Handle(SemaphoreSlim semaphore, Action release)
            {
                this.release = release;
                Semaphore = semaphore;
            }

            public SemaphoreSlim Semaphore { get; }

            public void Dispose()
                => release();
        }
    }
}
