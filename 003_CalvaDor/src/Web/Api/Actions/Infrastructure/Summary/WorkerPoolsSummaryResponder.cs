/*
 * Answers a worker-pool summary request by reading pools and workers from the full-table cache in
 * one transaction, filtering both by query-string values, and building one summary per pool plus
 * an overall summary. GetPools chooses the pools first. GetFilteredWorkers then keeps only workers
 * belonging to at least one of those pools, so the pool filter also narrows the workers. A single
 * health-status lookup built from those workers feeds every per-pool and overall tally. Overall
 * figures come from the worker list rather than from summing pool figures, so a worker in two
 * pools counts once there.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using Nancy;
using Nevermore;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Machines;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Data;
using CalvaDor.Web.Infrastructure;

namespace CalvaDor.Web.Api.Actions.Infrastructure.Summary
{
    public class WorkerPoolsSummaryResponder : SummaryResponderBase<WorkerPoolsSummaryResponder, Worker>
    {
        readonly IOctopusRelationalStore store;

        public WorkerPoolsSummaryResponder([NotNull] IOctopusRelationalStore store)
        {
            this.store = store;
        }

        protected override Permission ActionLevelPermission { get; } = Permission.None;

        /// <summary>
        /// Pools come out in SortOrder order, which sets the order of the per-pool summaries; here
        /// the ids value filters pools by their own ids.
        /// </summary>
        IReadOnlyList<WorkerPool> GetPools(IOctopusRelationalTransaction transaction)
            => store.FullTableCache.ForReadingOnly.Get<WorkerPool>(transaction)
                .OrderBy(p => p.SortOrder)
                .FilterByIdCsv((string)Request.Query["ids"])
                .FilterByPartialName((string)Request.Query["partialName"])
                .ToArray();

        IReadOnlyList<Worker> GetFilteredWorkers(IOctopusRelationalTransaction transaction, IReadOnlyList<WorkerPool> pools)
        {
            // The same ids value is used again below, this time to filter workers by the pool ids
            // they belong to.
            string ids = Request.Query["ids"];
            string machinePartialName = Request.Query["machinePartialName"];
            // Only a true value adds a filter; when it is false, both enabled and disabled workers
            // are kept.
            bool isDisabled = Request.Query["isDisabled"];
            string healthStatuses = Request.Query["healthStatuses"];
            string commStyles = Request.Query["commStyles"];

            var allPoolIds = pools.Select(p => p.Id).ToReferenceCollection();

            // A worker is kept only if it shares at least one pool id with the pools chosen above,
            // so a worker whose only pool was excluded by partialName is dropped.
            var machines = store.FullTableCache.ForReadingOnly.Get<Worker>(transaction.ApplyChecksToResultsOnly())
                .Where(w => w.WorkerPoolIds.Overlaps(allPoolIds))
                .FilterByWorkerPoolIdCsv(ids)
                .FilterByPartialName(machinePartialName)
                .FilterByCommStyleCsv(commStyles)
                .FilterByHealthStatusCsv(healthStatuses);

            if (isDisabled)
            {
                machines = machines.FilterByDisabled();
            }

            return machines.ToArray();
        }

        protected override Response Execute()
        {
            // Every cache read for pools and workers goes through this one transaction, which is
            // disposed once the response is built.
            using (var transaction = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, $"{nameof(WorkerPoolsSummaryResponder)}.{nameof(Execute)}"))
            {
                var pools = GetPools(transaction);
                var machines = GetFilteredWorkers(transaction, pools);

                // Built once from the filtered workers and shared by every per-pool and overall
                // call below.
                var machineHealthStatuses = GetMachineHealthStatusLookup(machines);

                bool hideEmptyWorkerPools = Request.Query["hideEmptyWorkerPools"];

                var poolSummaries = new List<WorkerPoolSummaryResource>();

                foreach (var pool in pools)
                {
                    var poolResource = ResourceMapper.ConvertTo<WorkerPoolResource>(pool, ResourceMapperMode.Read);

                    // A worker in pools A and B is counted in the summaries of both pools.
                    var machinesInPool = machines.Where(x => x.WorkerPoolIds.Contains(pool.Id)).ToList();

                    // Skipping a pool leaves the overall totals unchanged, because those are
                    // computed from machines and a skipped pool has no workers in it.
                    if (hideEmptyWorkerPools && !machinesInPool.Any())
                    {
                        continue;
                    }

                    // The out parameter also returns the workers in this pool that need an
                    // upgrade.
                    var tentacleUpgradesRequired = CheckIfTentacleUpgradesRequiredForMachines(machinesInPool, machineHealthStatuses, out var machinesThatRequireCalamariUpgrade);

                    var machineIds = machinesInPool.Select(x => x.Id);
                    var disabledMachineIds = machinesInPool.Where(m => m.IsDisabled).Select(x => x.Id);
                    var machineHealthStatusSummaries = GetMachineHealthStatusSummaries(machinesInPool, machineHealthStatuses);
                    var machineEndpointSummaries = GetMachineEndpointSummaries(machinesInPool);

                    var poolSummary = new WorkerPoolSummaryResource
                    {
                        WorkerPool = poolResource,
                        TotalMachines = machineIds.Count(),
                        TotalDisabledMachines = disabledMachineIds.Count(),
                        MachineHealthStatusSummaries = machineHealthStatusSummaries,
                        MachineEndpointSummaries = machineEndpointSummaries,
                        TentacleUpgradesRequired = tentacleUpgradesRequired,
                        MachineIdsForCalamariUpgrade = machinesThatRequireCalamariUpgrade.ToArray()
                    };

                    poolSummaries.Add(poolSummary);
                }

                // These tallies run over the whole filtered worker list, so a worker in several
                // pools is counted once, unlike in the per-pool figures.
                var workerSummaryMachineHealthStatusSummaries = GetMachineHealthStatusSummaries(machines, machineHealthStatuses);
                var workerSummaryMachineEndpointSummaries = GetMachineEndpointSummaries(machines);

                // True when any included pool summary reports a required upgrade; pools skipped as
                // empty play no part.
                var workerSummaryTentacleUpgradOnServerTasksRequired = poolSummaries.Any(e => e.TentacleUpgradesRequired);
                // Distinct removes the repeats caused by workers listed under more than one pool,
                // so one worker in two pools yields one id, not two.
                var totalMachinesRequiringCalamariUpgrade = poolSummaries.SelectMany(e => e.MachineIdsForCalamariUpgrade).Distinct().ToArray();
                var model = new WorkerPoolsSummaryResource
                {
                    TotalMachines = machines.Count,
                    TotalDisabledMachines = machines.Count(m => m.IsDisabled),
                    MachineHealthStatusSummaries = workerSummaryMachineHealthStatusSummaries,
                    MachineEndpointSummaries = workerSummaryMachineEndpointSummaries,
                    WorkerPoolSummaries = poolSummaries,
                    TentacleUpgradesRequired = workerSummaryTentacleUpgradOnServerTasksRequired,
                    MachineIdsForCalamariUpgrade = totalMachinesRequiringCalamariUpgrade
                };

                return Response.AsOctopusJson(model);
            }

        }
    }
}
