/*
 * Wraps another configuration store with an in-memory cache keyed by document id. Reads check the
 * cache first, fall back to the inner store and cache any non-null result. Creates and updates
 * write through to the inner store and then cache the passed document, and deletes write through
 * and then evict it. The cache is touched only after the inner call returns, so an exception from
 * the inner store leaves the cache unchanged.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Octopus.Data.Model.Configuration;
using Octopus.Data.Storage.Configuration;

namespace Octopus.Core.Repositories;

public class RawConfigurationStoreCacheDecorator : IConfigurationStore
{
    readonly IConfigurationStore innerStore;
    readonly IRawConfigurationStoreMemoryCache memoryCache;

    /// <summary>
    /// An entry lapses after 5 seconds without a read, and after 30 seconds at most even if it
    /// keeps being read. For example, an entry read every 4 seconds still expires 30 seconds after
    /// it was set.
    /// </summary>
    static readonly TimeSpan SlidingExpiration = TimeSpan.FromSeconds(5);
    static readonly TimeSpan MaximumTimeToLive = TimeSpan.FromSeconds(30);

    public RawConfigurationStoreCacheDecorator(IConfigurationStore innerStore, IRawConfigurationStoreMemoryCache memoryCache)
    {
        this.innerStore = innerStore;
        this.memoryCache = memoryCache;
    }

    public TDocument? Get<TDocument>(string id) where TDocument : class, IConfigurationDocument
    {
        // A null result from the inner store is not cached, so a missing id goes to the inner
        // store on every call.
        if (!memoryCache.TryGetValue(id, out TDocument? document))
        {
            document = innerStore.Get<TDocument>(id);
            if (document != null)
            {
                SetInCache(document);
            }
        }

        return document;
    }

    public async Task<TDocument?> GetAsync<TDocument>(string id, CancellationToken cancellationToken) where TDocument : class, IConfigurationDocument
    {
        if (!memoryCache.TryGetValue(id, out TDocument? document))
        {
            document = await innerStore.GetAsync<TDocument>(id, cancellationToken);
            if (document != null)
            {
                SetInCache(document);
            }
        }

        return document;
    }

    public void Create<TDocument>(TDocument document) where TDocument : class, IConfigurationDocument
    {
        innerStore.Create(document);

        SetInCache(document);
    }

    public async Task CreateAsync<TDocument>(TDocument document, CancellationToken cancellationToken) where TDocument : class, IConfigurationDocument
    {
        await innerStore.CreateAsync(document, cancellationToken);

        SetInCache(document);
    }

    public void Update<TDocument>(TDocument document) where TDocument : class, IConfigurationDocument
    {
        innerStore.Update(document);

        // The document the caller passed is cached, not a reloaded copy of what the inner store
        // saved.
        SetInCache(document);
    }

    public async Task UpdateAsync<TDocument>(TDocument document, CancellationToken cancellationToken) where TDocument : class, IConfigurationDocument
    {
        await innerStore.UpdateAsync(document, cancellationToken);

        SetInCache(document);
    }

    public void Delete<TDocument>(TDocument document) where TDocument : class, IConfigurationDocument
    {
        innerStore.Delete(document);

        RemoveFromCache(document.Id);
    }

    public async Task DeleteAsync<TDocument>(TDocument document, CancellationToken cancellationToken) where TDocument : class, IConfigurationDocument
    {
        await innerStore.DeleteAsync(document, cancellationToken);

        RemoveFromCache(document.Id);
    }

    /// <summary>
    /// Each entry counts as size 1, which only matters when the cache has a size limit; in that
    /// case each document takes one unit of it.
    /// </summary>
    void SetInCache<TDocument>(TDocument document) where TDocument : class, IConfigurationDocument
    {
        var cacheEntryOptions = new MemoryCacheEntryOptions()
            .SetSlidingExpiration(SlidingExpiration)
            .SetAbsoluteExpiration(MaximumTimeToLive)
            .SetSize(1);

        memoryCache.Set(document.Id, document, cacheEntryOptions);
    }

    void RemoveFromCache(string documentId)
    {
        memoryCache.Remove(documentId);
    }
}
