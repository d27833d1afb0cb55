/*
 * Finds machines that match an in-memory predicate across both deployment targets and workers.
 * Each store is read through a full-table cache filtered by the same predicate, and the two lists
 * are joined into one array with targets first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.Permissions;
using Octopus.Core.Persistence;

namespace CalvaDor.Orchestration.ServerTasks.HealthCheck
{
    class MachinesQuery : IMachinesQuery
    {
        readonly IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore;
        readonly IReadOnlyDocumentStore<Worker, string> workerDocumentStore;

        public MachinesQuery(
            IReadOnlyDocumentStore<DeploymentTarget, string> deploymentTargetDocumentStore,
            IReadOnlyDocumentStore<Worker, string> workerDocumentStore)
        {
            this.deploymentTargetDocumentStore = deploymentTargetDocumentStore;
            this.workerDocumentStore = workerDocumentStore;
        }

        public async Task<IReadOnlyList<Machine>> FindWhere(Func<Machine, bool> filter, CancellationToken cancellationToken)
        {
            // The filter is a delegate rather than a query expression, so it is applied as the
            // cache predicate. The two stores are read one after the other, targets and then
            // workers.
            var targets = await deploymentTargetDocumentStore
                .WithFullTableCache(predicate: filter)
                .Query()
                .ToListAsync(cancellationToken);

            var workers = await workerDocumentStore
                .WithFullTableCache(predicate: filter)
                .Query()
                .ToListAsync(cancellationToken);

            // Targets are cast to Machine so that workers can be appended; the array is returned
            // as the IReadOnlyList.
            return targets.Cast<Machine>().Concat(workers).ToArray();
        }
    }
}
