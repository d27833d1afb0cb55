/*
 * Builds a health and upgrade summary of worker pools and their workers. Handle loads the matching
 * pools first, then the workers that belong to any of those pools and pass the request's filters,
 * and builds one health-status lookup from those workers that all later summary calls reuse. Each
 * pool gets counts, health and endpoint breakdowns and upgrade id lists for its own workers. The
 * overall figures are computed over all loaded workers, with upgrade flags and ids merged from the
 * pool summaries.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Machines;
using Octopus.Core.Features.Machines.Workers;
using Octopus.Core.Features.Summary;
using Octopus.Core.Features.WorkerPools.Mapping;
using Octopus.Core.Features.WorkerPools.MessageContracts;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace Octopus.Core.Features.WorkerPools
{
    public class GetWorkerPoolsSummaryRequestHandler : IHandleRequest<GetWorkerPoolsSummaryRequest, GetWorkerPoolsSummaryResponse>
    {
        readonly IReadOnlyDocumentStore<WorkerPool, string> workerPoolDocumentStore;
        readonly IReadOnlyDocumentStore<Worker, string> workerDocumentStore;

        public GetWorkerPoolsSummaryRequestHandler(
            IReadOnlyDocumentStore<WorkerPool, string> workerPoolDocumentStore,
            IReadOnlyDocumentStore<Worker, string> workerDocumentStore)
        {
            this.workerPoolDocumentStore = workerPoolDocumentStore;
            this.workerDocumentStore = workerDocumentStore;
        }

        public async Task<GetWorkerPoolsSummaryResponse> Handle(GetWorkerPoolsSummaryRequest request, CancellationToken cancellationToken)
        {
            var pools = await GetPools(request, cancellationToken);
            // GetWorkers limits workers to the pools loaded above, so these two awaits must stay
            // in this order.
            var workers = await GetWorkers(request, pools, cancellationToken);

            // Built once over all filtered workers and passed to each per-pool and overall helper
            // call below, so the lookup is not rebuilt per pool.
            var machineHealthStatusLookup = SummaryHelpers.GetMachineHealthStatusLookup(workers);
            var workerPoolSummaries = new List<WorkerPoolSummaryResource>();

            // Pools are visited in the sort order GetPools returned, so the summaries keep that
            // order.
            foreach (var pool in pools)
            {
                var poolId = pool.Id.ToWorkerPoolId();
                var workerPoolResource = pool.ToWorkerPoolResource();

                // A worker listed in several pools is counted in each of those pools' summaries.
                var workersForPool = workers
                    .Where(x => x.WorkerPoolIds.Contains(poolId))
                    .ToList();

                // A null HideEmptyWorkerPools counts as false, so empty pools are kept unless the
                // request sets it true. A pool is skipped only when it has no workers, so skipping
                // never drops workers from the overall totals.
                if (request.HideEmptyWorkerPools.GetValueOrDefault() && !workersForPool.Any()) continue;

                // Besides the returned flag, fills the two out collections that become this pool's
                // Calamari and Tentacle upgrade id arrays.
                var tentacleUpgradesRequired = SummaryHelpers.CheckIfTentacleUpgradesRequiredForMachines(workersForPool, machineHealthStatusLookup,
                    out var machineIdsForCalamariUpgrade, out var machineIdsForTentacleUpgrade);

                var allMachines = workersForPool.Select(x => x.Id);
                var totalDisabledMachines = workersForPool.Where(m => m.IsDisabled).Select(x => x.Id);
                var poolMachineHealthStatusSummaries = SummaryHelpers.GetMachineHealthStatusSummaries(workersForPool, machineHealthStatusLookup);
                var machineEndpointTypeSummaries = SummaryHelpers.GetMachineEndpointSummaries(workersForPool);

                var workerPoolSummaryResource = new WorkerPoolSummaryResource
                {
                    WorkerPool = workerPoolResource,
                    TotalMachines = allMachines.Count(),
                    TotalDisabledMachines = totalDisabledMachines.Count(),
                    MachineHealthStatusSummaries = poolMachineHealthStatusSummaries,
                    MachineEndpointSummaries = machineEndpointTypeSummaries,
                    TentacleUpgradesRequired = tentacleUpgradesRequired,
                    MachineIdsForCalamariUpgrade = machineIdsForCalamariUpgrade.ToArray(),
                    MachineIdsForTentacleUpgrade = machineIdsForTentacleUpgrade.ToArray()
                };

                workerPoolSummaries.Add(workerPoolSummaryResource);
            }

            // Overall health and endpoint summaries are computed from every loaded worker once,
            // not added up from the pool summaries, so a worker in two pools is not counted twice.
            var machineHealthStatusSummaries = SummaryHelpers.GetMachineHealthStatusSummaries(workers, machineHealthStatusLookup);
            var machineEndpointSummaries = SummaryHelpers.GetMachineEndpointSummaries(workers);

            // The overall flag is true if any kept pool summary needs a Tentacle upgrade.
            var anyTentacleTentaclesRequireUpgrade = workerPoolSummaries.Any(e => e.TentacleUpgradesRequired);
            // Distinct removes ids repeated because a worker sits in several pools; a worker in
            // pools A and B appears once here.
            var allMachineIdsRequiringCalamariUpgrade = workerPoolSummaries.SelectMany(e => e.MachineIdsForCalamariUpgrade).Distinct().ToArray();
            var allMachineIdsRequiringTentacleUpgrade = workerPoolSummaries.SelectMany(e => e.MachineIdsForTentacleUpgrade).Distinct().ToArray();

            var resource = new WorkerPoolsSummaryResource
            {
                TotalMachines = workers.Count,
                TotalDisabledMachines = workers.Count(x => x.IsDisabled),
                MachineHealthStatusSummaries = machineHealthStatusSummaries,
                MachineEndpointSummaries = machineEndpointSummaries,
                WorkerPoolSummaries = workerPoolSummaries,
                TentacleUpgradesRequired = anyTentacleTentaclesRequireUpgrade,
                MachineIdsForCalamariUpgrade = allMachineIdsRequiringCalamariUpgrade,
                MachineIdsForTentacleUpgrade = allMachineIdsRequiringTentacleUpgrade
            };

            return new GetWorkerPoolsSummaryResponse(resource);
        }

        /// <summary>
        /// Loads all matching pools with no paging. A null Ids list becomes an empty array of raw
        /// id values before it reaches FilterByIds.
        /// </summary>
        async Task<IReadOnlyList<WorkerPool>> GetPools(GetWorkerPoolsSummaryRequest request, CancellationToken cancellationToken)
        {
            var ids = (request.Ids ?? []).Select(i => i.Value).ToArray();

            return await workerPoolDocumentStore.Query()
                .FilterByIds(ids)
                .FilterByPartialName(request.PartialName)
                .OrderBy(o => o.SortOrder)
                .ToListAsync(cancellationToken);
        }

        /// <summary>
        /// Reads every worker through the store's full table cache, then filters in memory: keep
        /// workers in at least one loaded pool, then apply the requested pool ids, machine partial
        /// name, shell names, comm styles and health statuses, and the disabled filter when asked
        /// for.
        /// </summary>
        async Task<IReadOnlyList<Worker>> GetWorkers(GetWorkerPoolsSummaryRequest request, IEnumerable<WorkerPool> workerPools, CancellationToken cancellationToken)
        {
            // Null filter lists become empty collections before being handed to the filter
            // extensions.
            var workerPoolIds = request.Ids ?? [];
            var shellNames = request.ShellNames ?? [];
            var commStyles = request.CommStyles ?? [];
            var healthStatuses = request.HealthStatuses ?? [];

            // Ids of the pools GetPools returned; the Where below uses them so workers outside
            // those pools drop out even when no Ids were requested, e.g. when only a partial pool
            // name narrowed the pools.
            var allPoolIds = workerPools.ToReferenceCollection<WorkerPoolId>();

            var query = DocumentExtensionMethods.FilterByPartialName((await workerDocumentStore.ApplyChecksToResultsOnly()
                .WithFullTableCache()
                .Query()
                .ToListAsync(cancellationToken))
                .Where(w => w.WorkerPoolIds.Any(allPoolIds.Contains))
                .FilterByPoolsUnlessEmpty(workerPoolIds), request.MachinePartialName)
                .FilterByShellNames(shellNames)
                .FilterByCommStyles(commStyles)
                .FilterByHealthStatus(healthStatuses);

            // Only a true IsDisabled adds the disabled filter; null or false leaves disabled and
            // enabled workers alike in the result.
            if (request.IsDisabled.GetValueOrDefault())
            {
                query = query.AsQueryable()
                    .FilterByDisabled();
            }

            // The workers are already in memory here; the sequence is wrapped as a queryable to
            // reach ToListAsync.
            return await query.AsQueryable().ToListAsync(cancellationToken);
        }
    }
}
