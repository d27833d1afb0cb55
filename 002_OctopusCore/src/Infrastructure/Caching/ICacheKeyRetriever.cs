using System;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Infrastructure.Caching
{
    /// <summary>
    /// Returns the value of the cache key, this value can the value can be changed so the implementation
    /// should always call the underlying stores directly, there should be no caching of the key in the store
    /// </summary>
    public interface ICacheKeyRetriever
    {
        /// <summary>
        /// Deprecated - convert to async, and use GetAsync instead
        /// </summary>
        [Obsolete("Convert your code to async, and then use the async overload")]
        string Get(CacheKeyId key);
        /// <summary>
        /// Returns null when no key is stored.
        /// </summary>
        Task<string?> GetAsync(CacheKeyId key, CancellationToken cancellationToken);
    }
}
