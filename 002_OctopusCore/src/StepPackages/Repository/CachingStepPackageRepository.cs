/*
 * Serves step package contents and metadata from two in-memory caches and falls back to an inner
 * read-only repository only for entries the caches do not hold. Each miss path creates a fresh
 * owned inner repository and disposes it once the fetch finishes, then stores what came back. The
 * two caches are separate because both are keyed by the same step package identifier.
 */
using Autofac.Features.OwnedInstances;
using Microsoft.Extensions.Caching.Memory;
using Octopus.Core.Model.Exceptions;

namespace Octopus.Core.StepPackages.Repository;

public class CachingStepPackageRepository : ICachingReadOnlyStepPackageRepository
{
    /// <summary>
    /// Each call yields an Autofac Owned wrapper with its own lifetime scope, and disposing the
    /// wrapper releases the inner repository and its scope.
    /// </summary>
    private readonly Func<Owned<IReadOnlyStepPackageRepository>> innerRepositoryFactory;
    private readonly IMemoryCache contentsCache;
    private readonly IMemoryCache metadataCache;

    public CachingStepPackageRepository(
        Func<Owned<IReadOnlyStepPackageRepository>> innerRepositoryFactory,
        IMemoryCache contentsCache,
        IMemoryCache metadataCache)
    {
        if (ReferenceEquals(contentsCache, metadataCache))
        {
            throw new DependencyMisconfigurationException(
                $"{nameof(CachingStepPackageRepository)} requires {nameof(contentsCache)} and {nameof(metadataCache)} to be distinct instances, as the same key is used to store different data in each of them.");
        }

        this.innerRepositoryFactory = innerRepositoryFactory;
        this.contentsCache = contentsCache;
        this.metadataCache = metadataCache;
    }

    public async Task<byte[]> GetStepPackageContents(StepPackageIdentifier identifier, CancellationToken cancellationToken = default)
    {
        // A null value found in the cache is treated as a miss and fetched again.
        if (contentsCache.TryGetValue(identifier, out byte[]? contents) && contents is not null)
        {
            return contents;
        }

        using var innerRepository = innerRepositoryFactory();

        var data = await innerRepository.Value.GetStepPackageContents(identifier, cancellationToken);

        // The entry size is the byte count, so any size limit on this cache is measured in bytes.
        contentsCache.Set(identifier, data, new MemoryCacheEntryOptions { Size = data.Length });

        return data;
    }

    public async Task<IReadOnlyList<IStepPackageMetadata>> GetStepPackageMetadata(IReadOnlyCollection<StepPackageIdentifier> identifiers, CancellationToken cancellationToken)
    {
        var results = new List<IStepPackageMetadata>();
        // Starts with every requested identifier and removes each cache hit. Remove drops one
        // occurrence per hit, so an identifier listed twice and cached is added to the results
        // twice.
        var cacheMisses = identifiers.ToList();

        foreach (var identifier in identifiers)
        {
            if (metadataCache.TryGetValue(identifier, out IStepPackageMetadata? metadata) && metadata is not null)
            {
                results.Add(metadata);
                cacheMisses.Remove(identifier);
            }
        }

        if (cacheMisses.Count == 0)
        {
            return results;
        }

        await using var innerRepository = innerRepositoryFactory();

        // Distinct keeps a duplicated miss to one inner lookup. The results hold cached items
        // first and fetched items after, not the request order.
        var metadataResults = await innerRepository.Value.GetStepPackageMetadata(cacheMisses.Distinct().ToList(), cancellationToken);

        foreach (var metadata in metadataResults)
        {
            results.Add(metadata);
            // The key comes from the returned metadata itself, and a size of 1 makes any size
            // limit on this cache count entries.
            metadataCache.Set(metadata.GetStepPackageIdentifier(), metadata, new MemoryCacheEntryOptions { Size = 1 });
        }

        return results;
    }
}
