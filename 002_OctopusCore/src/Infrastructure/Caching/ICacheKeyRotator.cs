using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Infrastructure.Caching
{
    /// <summary>
    /// This is used to allow to the encrypted values in the cache to be re-encrypted with a new key, and update
    /// the key in the datastore
    /// </summary>
    public interface ICacheKeyRotator
    {
        /// <summary>
        /// Values in the cache must be re-encrypted before the stored key is replaced. If the order
        /// is reversed, the cached values can no longer be read.
        /// </summary>
        Task Rotate(CacheKeyId key, CancellationToken cancellationToken);
    }
}
