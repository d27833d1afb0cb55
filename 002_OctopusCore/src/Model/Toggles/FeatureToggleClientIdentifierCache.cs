/*
 * Keeps one persisted client identifier for each combination of space, project, environment and
 * tenant, creating it on the first request and reusing it afterwards. GetOrAdd first reads the
 * document store without locking. On a miss it takes a cluster-wide mutex, then re-reads inside a
 * separate unit of work before generating, numbering and storing a new entry. Evict takes the same
 * named mutex and deletes every entry for a space and project, so eviction and creation never
 * interleave.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Threading;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Toggles;
using Octopus.Time;
using Serilog;

namespace Octopus.Core.Model.Toggles
{
    public class FeatureToggleClientIdentifierCache : IFeatureToggleClientIdentifierCache
    {
        readonly IDocumentStore<ClientIdentifierCacheEntry, ClientIdentifierCacheEntryId>
            clientIdentifierCacheDocumentStore;

        readonly IIdAllocator idAllocator;
        readonly IClock clock;
        readonly ISystemScopedUnitOfWorkExecutorProvider unitOfWorkExecutorProvider;
        /// <summary>
        /// GetOrAdd and Evict both take this mutex under the same lock name, so creating and
        /// deleting entries are serialized across the cluster.
        /// </summary>
        readonly IThrottledClusterWideMutex mutex;
        readonly ILogger logger;

        public FeatureToggleClientIdentifierCache(
            IDocumentStore<ClientIdentifierCacheEntry, ClientIdentifierCacheEntryId>
                clientIdentifierCacheDocumentStore,
            IIdAllocator idAllocator,
            IClock clock,
            ISystemScopedUnitOfWorkExecutorProvider unitOfWorkExecutorProvider,
            IThrottledClusterWideMutex mutex,
            ILogger logger)
        {
            this.clientIdentifierCacheDocumentStore = clientIdentifierCacheDocumentStore;
            this.idAllocator = idAllocator;
            this.clock = clock;
            this.unitOfWorkExecutorProvider = unitOfWorkExecutorProvider;
            this.mutex = mutex;
            this.logger = logger;
        }

        public async Task<string> GetOrAdd(
            SpaceId spaceId,
            ProjectId projectId,
            DeploymentEnvironmentId environmentId,
            TenantId tenantId,
            Func<string> clientIdentifierFactory,
            CancellationToken cancellationToken)
        {
            // This is the fast path: a hit returns without taking the mutex, and all four ids must
            // match exactly.
            var cachedIdentifier = await clientIdentifierCacheDocumentStore
                .Query()
                .Where(x => x.SpaceId == spaceId &&
                            x.ProjectId == projectId &&
                            x.EnvironmentId == environmentId &&
                            x.TenantId == tenantId)
                .FirstOrDefaultAsync(cancellationToken);

            if (cachedIdentifier != null)
                return cachedIdentifier.ClientIdentifier;

            // If there's no cached identifier then we need to generate a new one, and also cache it

            // We need to acquire a lock here to prevent multiple concurrent requests from caching different identifiers for the same key
            using var _ = await mutex.AcquireAsync("FeatureToggleClientIdentifierCache",
                "Waiting for write access to the client identifier cache.", cancellationToken, null);

            // The mutex stays held until this method returns, which is after the unit of work
            // finishes, so a caller waiting on it sees the stored entry when it re-checks.
            return await unitOfWorkExecutorProvider.GetExecutor().Execute(async (isolatedDocumentStore, ct) =>
            {
                // We need to check again to make sure another thread didn't get ahead of us while we were waiting for the mutex
                cachedIdentifier = await isolatedDocumentStore
                    .Query()
                    .Where(x => x.SpaceId == spaceId &&
                                x.ProjectId == projectId &&
                                x.EnvironmentId == environmentId &&
                                x.TenantId == tenantId)
                    .FirstOrDefaultAsync(ct);

                // A second caller with the same key that waited on the mutex ends here and returns
                // the first caller's identifier instead of generating another.
                if (cachedIdentifier != null)
                    return cachedIdentifier.ClientIdentifier;

                // We're guaranteed we don't currently have a cached identifier (with the mutex acquired)
                var clientIdentifier = clientIdentifierFactory();
                // The factory has run only after both lookups missed and while the mutex is held,
                // so callers racing on one key share a single generated identifier.
                var cacheId = await idAllocator.AllocateIdAsync<ClientIdentifierCacheEntry, ClientIdentifierCacheEntryId>(ct);
                // The entry records the UTC creation time along with the key and the generated
                // identifier.
                var cacheEntry = new ClientIdentifierCacheEntry(cacheId, spaceId, projectId, environmentId, tenantId,
                    clientIdentifier, clock.GetUtcTime());

                // The entry is written through the isolated store used for the re-check, not
                // through the injected store.
                await isolatedDocumentStore.AddAsync(cacheEntry, ct);
                return clientIdentifier;
            }, cancellationToken, nameof(GetOrAdd));
        }

        // Note: This is not great, but we don't have a simple way to invalidate
        // all the permutations of possible client identifiers without just evicting
        // them all
        public async Task Evict(SpaceId spaceId, ProjectId projectId,
            CancellationToken cancellationToken)
        {
            // Because this uses the same lock name as GetOrAdd, an eviction cannot remove rows
            // between another caller's re-check and its insert.
            using var _ = await mutex.AcquireAsync("FeatureToggleClientIdentifierCache",
                "Waiting for write access to the client identifier cache.",
                cancellationToken, null);
            await unitOfWorkExecutorProvider.GetExecutor().Execute(async (isolatedDocumentStore, ct) =>
            {
                var isolatedQueryExecutor = await isolatedDocumentStore.GetQueryExecutorAsync(ct);
                // This single delete matches only the space and the project, so it clears entries
                // for every environment and tenant. For example, a project with 3 environments and
                // 2 tenants can lose up to 6 rows here.
                var rowsDeleted = await isolatedQueryExecutor.ExecuteNonQueryAsync(
                    "DELETE FROM ClientIdentifierCache WHERE [SpaceId] = @SpaceId AND [ProjectId] = @ProjectId",
                    ct,
                    new CommandParameterValues
                    {
                        { "@SpaceId", spaceId },
                        { "ProjectId", projectId }
                    }
                );

                // The affected-row count is only logged at verbose level, and callers receive no
                // result.
                logger.Verbose("Evicted {DeletedRows} rows from the client identifier cache for project {ProjectId} in space {SpaceId}",
                    rowsDeleted, projectId, spaceId);
            }, cancellationToken, nameof(Evict));
        }
    }
}
