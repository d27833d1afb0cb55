/*
 * A memory cache for the raw configuration store that can also be cleared.
 */
using Microsoft.Extensions.Caching.Memory;

namespace Octopus.Core.Repositories
{
    public interface IRawConfigurationStoreMemoryCache : IMemoryCache
    {
        void Clear();
    }
}
