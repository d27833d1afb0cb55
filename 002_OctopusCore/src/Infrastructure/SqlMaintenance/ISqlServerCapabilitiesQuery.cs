using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Infrastructure.SqlMaintenance
{
    /// <summary>
    /// Check these capabilities before choosing the flags passed to RebuildIndex.
    /// </summary>
    public interface ISqlServerCapabilitiesQuery
    {
        /// <summary>
        /// Does the running version of SQL Server support online rebuilding of indexes
        /// </summary>
        /// <returns><c>TRUE</c> if online rebuilding is supported</returns>
        Task<bool> SupportsOnlineReindexing(CancellationToken cancellationToken);

        /// <summary>
        /// Does the running version of SQL Server support resumable index rebuilding
        /// </summary>
        /// <returns><c>TRUE</c> if resumable rebuilding is supported</returns>
        Task<bool> SupportsResumableReindexing(CancellationToken cancellationToken);
    }
}
