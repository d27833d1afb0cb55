using System;

namespace Octopus.Core.Threading;

#nullable enable

/// <summary>
/// Provides a batching mechanism for operations by creating a lazily evaluated instance of a specified type.
/// The lazy instance is replaced upon execution of the initialization factory to ensure subsequent requests
/// are processed using a new instance. This allows grouping requests for batch processing.
/// </summary>
/// <typeparam name="T">The type being batched and provided through a lazily evaluated instance.</typeparam>
/// <remarks>
/// This class ensures thread-safe operation for both the lazy initialization and its replacement,
/// enabling efficient and synchronized batching of operations in a multithreaded context.
/// </remarks>
public class OperationRequestBatcher<T>
{
    readonly Func<T> factory;
    Lazy<T> currentLazy;
    readonly object lazyMutex = new();
    readonly object factoryMutex = new();

    public OperationRequestBatcher(Func<T> factory)
    {
        this.factory = factory;
        this.currentLazy = new Lazy<T>(Create);
    }

    public Lazy<T> GetLazy()
    {
        lock (lazyMutex)
            return currentLazy;
    }

    public T Get()
        => GetLazy().Value;

    /// <summary>
    /// This runs inside the current Lazy's Value. It swaps in a fresh Lazy before calling
    /// factory(), so callers arriving during the call join the next batch while holders of the old
    /// Lazy share this result. factoryMutex makes the next batch's factory wait for this one.
    /// </summary>
    T Create()
    {
        lock (factoryMutex)
        {
            lock (lazyMutex)
                currentLazy = new Lazy<T>(Create);

            return factory();
        }
    }
}
