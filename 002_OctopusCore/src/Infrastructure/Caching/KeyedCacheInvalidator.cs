/*
 * Invalidates a keyed cache by rotating its cache key id, and records that id as a tag on a
 * tracing activity.
 */
using System.Diagnostics;
using Octopus.Diagnostics.OpenTelemetry;

namespace Octopus.Core.Infrastructure.Caching;

public class KeyedCacheInvalidator(ICacheKeyRotator cacheKeyRotator) : ICacheInvalidator
{
    ICacheKeyRotator rotator = cacheKeyRotator;

    public async Task Invalidate(IKeyedCache cache, CancellationToken cancellationToken)
    {
        using var activity = ActivitySources.Default.StartActivity("KeyedCacheInvalidator.Invalidate", ActivityKind.Internal);

        // StartActivity returns null when nothing listens to the source, hence the
        // null-conditional call.
        activity?.SetTag("octopus.cache_key_id", cache.CacheKeyId);
        
        await rotator.Rotate(cache.CacheKeyId, cancellationToken);
    }
}
