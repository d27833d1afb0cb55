/*
 * Contract for leasing workers from the single worker pool exposed as Pool. Callers can ask
 * whether a built-in worker would be leased, try to lease any worker, or take an exclusive lease
 * on a given worker. A lease is later discharged by its lease id and worker id.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.WorkerPools;
using Octopus.Diagnostics;

namespace CalvaDor.Orchestration.Workers
{
    public interface IWorkerLeaser
    {
        Task<bool> WouldLeaseBuiltInWorker(CancellationToken ct);
        WorkerPool Pool { get; }
        Task<(WorkerTaskLease lease, Worker worker)> TryLeaseWorker(string taskId, ILog taskLog, CancellationToken cancellationToken);
        Task<WorkerTaskLease> TakeExclusiveLease(Worker worker, string taskId, ILog taskLog, CancellationToken cancellationToken);
        Task Discharge(string workerTaskLeaseId, string workerId, ILog taskLog, CancellationToken cancellationToken);
    }
}
