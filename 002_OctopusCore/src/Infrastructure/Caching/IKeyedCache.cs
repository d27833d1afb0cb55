/*
 * Identifies a cache by its CacheKeyId.
 */
namespace Octopus.Core.Infrastructure.Caching
{
    public interface IKeyedCache
    {
        CacheKeyId CacheKeyId { get; }
    }
}
