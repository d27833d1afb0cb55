/*
 * Exposes one privately owned Microsoft MemoryCache, created with default options, through
 * IRawConfigurationStoreMemoryCache. Every member passes straight through to it, so entries,
 * expiry and eviction behave exactly as MemoryCache defines them.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Caching.Memory;
using Octopus.Core.Repositories.MemoryCache;

namespace Octopus.Core.Repositories;

public sealed class RawConfigurationStoreMemoryCache : IRawConfigurationStoreMemoryCache
{
    /// <summary>
    /// Owned by this instance alone and released in Dispose.
    /// </summary>
    readonly Microsoft.Extensions.Caching.Memory.MemoryCache memoryCache = new(new MemoryCacheOptions());

    public void Clear()
    {
        memoryCache.Clear();
    }

    public void Dispose()
    {
        memoryCache.Dispose();
    }

    public bool TryGetValue(object key, out object? value)
    {
        return memoryCache.TryGetValue(key, out value);
    }

    public ICacheEntry CreateEntry(object key)
    {
        return memoryCache.CreateEntry(key);
    }

    public void Remove(object key)
    {
        memoryCache.Remove(key);
    }
}
