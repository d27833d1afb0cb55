/*
 * Leases a worker from this leaser's pool for one task. It loads the pool's enabled workers and
 * keeps the healthy ones, then loads their leases. Any worker holding an exclusive lease is
 * dropped, and a new shared lease is stored on the least-leased worker that remains. Failures
 * surface as ControlledFailureException with one of two messages: one when no worker is healthy,
 * the other when every healthy worker is held exclusively.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Machines;
using Octopus.Core.Features.Machines.Workers;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Diagnostics;
using Octopus.Shared;

namespace CalvaDor.Orchestration.Workers
{
    public partial class WorkerLeaser
    {
        /// <summary>
        /// Picks a healthy, enabled worker of the pool that nobody holds exclusively, preferring the
        /// one with the fewest leases, and records a shared lease on it for the task. When healthy
        /// workers exist but all are held exclusively, the failure message is the one
        /// AllHealthyWorkersLeasedRegex recognises, so the caller may retry.
        /// </summary>
        async Task<(WorkerTaskLease, Worker)> LeaseAvailableWorker(IReadOnlyDocumentStore<Worker, string> workerDocumentStore,
            IDocumentStore<WorkerTaskLease, string> workerTaskLeaseDocumentStore,
            string taskId,
            ILog taskLog,
            CancellationToken cancellationToken)
        {
            var workers = await workerDocumentStore.Query()
                .FilterByEnabled()
                .FilterByPool(Pool)
                .ToListAsync(cancellationToken);

            // Workers with warnings count as healthy; any other health summary keeps a worker out
            // of leasing.
            var healthyWorkers = workers
                .Where(w => MachineMapping.GetMachineHealthStatusSummary(w) is MachineModelHealthStatus.Healthy or MachineModelHealthStatus.HasWarnings)
                .ToList();
            if (healthyWorkers.Count == 0)
                throw new ControlledFailureException($"Failed to lease a worker. There are no healthy workers in worker pool {Pool.Name}.");

            var workerIds = healthyWorkers.Select(w => w.Id).ToList();
            // Only the leases of healthy workers are loaded, so the counts below cover exactly the
            // candidates.
            var leases = await workerTaskLeaseDocumentStore.Query()
                .Where(l => workerIds.Contains(l.WorkerId))
                .ToListAsync(cancellationToken);

            var exclusivelyLeased = new HashSet<string>(leases.Where(l => l.Exclusive).Select(l => l.WorkerId));
            // Example: A holds two shared leases, B holds none and C holds one exclusive lease. C
            // is dropped and B, with zero, is taken. Equal counts keep query order, because
            // OrderBy is stable.
            var worker = healthyWorkers
                .Where(w => !exclusivelyLeased.Contains(w.Id))
                .OrderBy(w => leases.Count(l => l.WorkerId == w.Id))
                .FirstOrDefault();
            if (worker == null)
                throw new ControlledFailureException(healthyWorkers.Count == 1
                    ? $"Failed to lease a worker. There is 1 healthy worker in worker pool {Pool.Name}, but it is leased exclusively."
                    : $"Failed to lease a worker. There are {healthyWorkers.Count} healthy workers in worker pool {Pool.Name}, but they are all leased exclusively.");

            // The id is allocated first because the WorkerTaskLease constructor takes it.
            var id = await workerTaskLeaseDocumentStore.AllocateId(cancellationToken);
            var lease = new WorkerTaskLease(id, Pool.SpaceId)
            {
                Exclusive = false,
                TaskId = taskId,
                WorkerId = worker.Id,
                PoolId = Pool.Id
            };
            // Only exclusive leases exclude a worker, so a shared lease leaves this worker open to
            // later calls. Each lease raises the worker's count by one, which pushes the next call
            // towards other workers.
            await workerTaskLeaseDocumentStore.WithoutAuditing(null).Add(lease, cancellationToken);
            taskLog.Verbose($"Leased worker {worker.Name} from worker pool {Pool.Name} (lease {lease.Id}).");
            return (lease, worker);
        }
    }
}
