/*
 * Returns worker leases, given any leases already held in state; both the input and the result may
 * be null.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.Model.WorkerLeasing;

namespace CalvaDor.ExecutionsV2.Model.ExecutionProps;

public interface IWorkerLeasesProvider
{
    Task<IWorkerLeases?> GetWorkerLeases(IWorkerLeases? workerLeasesFromState, CancellationToken cancellationToken);
}
