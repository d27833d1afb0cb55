/*
 * Rotates a cache key by adding a fresh CacheKey row for the id, stamped with the current UTC
 * time, without touching older rows.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Persistence;
using Octopus.Time;

namespace Octopus.Core.Infrastructure.Caching;

public class CacheKeyRotator : ICacheKeyRotator
{
    readonly IIdAllocator idAllocator;
    readonly IDocumentStore<CacheKey, string> cacheKeyDocumentStore;
    readonly IClock clock;

    public CacheKeyRotator(IIdAllocator idAllocator, IDocumentStore<CacheKey, string> cacheKeyDocumentStore, IClock clock)
    {
        this.idAllocator = idAllocator;
        this.cacheKeyDocumentStore = cacheKeyDocumentStore.AsSystemRunner();
        this.clock = clock;
    }

    public async Task Rotate(CacheKeyId key, CancellationToken cancellationToken)
    {
        var id = await idAllocator.AllocateIdAsync<CacheKey, string>(cancellationToken);
        
        var cacheKey = new CacheKey(id, key, clock.GetUtcTime());

        // Readers that pick the newest row by CreatedAt return this row's value from now on, while
        // earlier rows stay in place.
        await cacheKeyDocumentStore.Add(cacheKey, cancellationToken);
    }
}
