using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.MaintenanceOperations;
using Octopus.Core.Model.MaintenanceOperations;

namespace Octopus.Core.Infrastructure.SqlMaintenance
{
    /// <summary>
    /// Index maintenance queries run against SQL Server.
    /// </summary>
    public interface ISqlMaintenanceQueries
    {
        /// <summary>
        /// Rebuilds the index.
        /// </summary>
        /// <param name="indexDefinition">The index to rebuild</param>
        /// <param name="cancellationToken">A <see cref="CancellationToken"/>.</param>
        /// <param name="resumable">True is the index should be rebuilt in a way it can be resumed if too slow</param>
        /// <param name="online">True if the index can be rebuilt in online mode (ie. while the server is up)</param>
        /// <returns>A <see cref="Task"/>.</returns>
        Task RebuildIndex(IndexDefinition indexDefinition, CancellationToken cancellationToken, bool resumable, bool online);

        /// <summary>
        /// Gets the fragmentation level.
        /// </summary>
        /// <param name="indexName">The index name.</param>
        /// <param name="schemaName">The full schema name.</param>
        /// <param name="cancellationToken">A <see cref="CancellationToken"/>.</param>
        /// <returns>A <see cref="Task{double}"/>.</returns>
        Task<double> GetIndexFragmentationLevel(string indexName, string schemaName, CancellationToken cancellationToken);

        /// <summary>
        /// Gets the index identifier.
        /// </summary>
        /// <param name="indexName">The index name.</param>
        /// <param name="schemaName">The full schema name.</param>
        /// <param name="cancellationToken">A <see cref="CancellationToken"/>.</param>
        /// <returns>A <see cref="Task{int}"/>.</returns>
        Task<int> GetIndexId(string indexName, string schemaName, CancellationToken cancellationToken);

        /// <summary>
        /// Lists the indexes that are candidates for a rebuild.
        /// </summary>
        Task<ICollection<IndexToRebuild>> GetAllRebuildableIndexes(CancellationToken cancellationToken);
    }
}
