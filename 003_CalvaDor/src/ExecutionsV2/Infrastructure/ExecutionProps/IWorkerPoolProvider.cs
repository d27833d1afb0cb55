/*
 * Declares worker pool lookups: one by pool id, optionally in the context of a deployment target,
 * which may return null, and one that resolves a name-or-id value to a pool id.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Model.WorkerPools;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;

public interface IWorkerPoolProvider
{
    Task<WorkerPool?> GetPoolFromWorkerPoolId(WorkerPoolId actionWorkerPoolId,
        ExecutionsDeploymentTarget? inContextOf,
        CancellationToken cancellationToken);

    Task<WorkerPoolId> GetWorkerPoolIdFromNameOrId(WorkerPoolIdOrName nameOrId, CancellationToken cancellationToken);
}
