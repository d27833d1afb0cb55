/*
 * Answers whether database index maintenance is currently needed. It throws when index maintenance
 * is disabled. It answers false while any maintenance record is in the Running state. Otherwise it
 * asks the repository's online mode whether at least one index, within the requested clustered and
 * non-clustered scope, needs rebuilding.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.MaintenanceOperations.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.MaintenanceOperations;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.MaintenanceOperations
{
    public class IsDatabaseMaintenanceRequiredRequestHandler : IHandleRequest<IsDatabaseMaintenanceRequiredRequest, IsDatabaseMaintenanceRequiredResponse>
    {
        private readonly IIndexesToRebuildRepository indexesToRebuildRepository;
        private readonly IReadOnlyDocumentStore<DatabaseMaintenance, DatabaseMaintenanceId> databaseMaintenanceStore;
        private readonly IIndexMaintenanceConfiguration indexMaintenanceConfiguration;

        public IsDatabaseMaintenanceRequiredRequestHandler(
            IIndexesToRebuildRepository indexesToRebuildRepository,
            IReadOnlyDocumentStore<DatabaseMaintenance, DatabaseMaintenanceId> databaseMaintenanceStore,
            IIndexMaintenanceConfiguration indexMaintenanceConfiguration)
        {
            this.indexesToRebuildRepository = indexesToRebuildRepository;
            this.databaseMaintenanceStore = databaseMaintenanceStore;
            this.indexMaintenanceConfiguration = indexMaintenanceConfiguration;
        }

        public async Task<IsDatabaseMaintenanceRequiredResponse> Handle(IsDatabaseMaintenanceRequiredRequest request, CancellationToken cancellationToken)
        {
            // Disabled maintenance surfaces as a DomainException rather than a false answer.
            if (!indexMaintenanceConfiguration.IsEnabled())
                throw new DomainException("Database maintenance is not supported.");

            // While a rebuild is running the answer is false and no index statistics are queried.
            if (await IsCurrentlyRebuildingIndexes(cancellationToken))
                return new IsDatabaseMaintenanceRequiredResponse(false);

            var indexesThatNeedRebuilding = indexesToRebuildRepository.GetIndexesToRebuildOnline(request.IncludeClusteredIndexes, request.IncludeNonClusteredIndexes, cancellationToken);

            // The repository enumeration only starts inside AnyAsync, so the index queries and id
            // lookups run here.
            return new IsDatabaseMaintenanceRequiredResponse(await indexesThatNeedRebuilding.AnyAsync(cancellationToken));
        }

        /// <summary>
        /// Any record in the Running state counts, regardless of how many there are.
        /// </summary>
        async Task<bool> IsCurrentlyRebuildingIndexes(CancellationToken cancellationToken)
        {
            return await databaseMaintenanceStore.Query()
                            .Where(x => x.State == DatabaseMaintenanceState.Running)
                            .AnyAsync(cancellationToken);
        }
    }
}
