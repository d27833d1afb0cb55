using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Infrastructure.Caching
{
    /// <summary>
    /// Changes the cache key instead of deleting entries one by one.
    /// </summary>
    public interface ICacheInvalidator
    {
        /// <summary>
        /// Invalidates all the items of a cache, usually used to implement feature like "soft delete"
        /// </summary>
        Task Invalidate(IKeyedCache cache, CancellationToken cancellationToken);
    }
}
