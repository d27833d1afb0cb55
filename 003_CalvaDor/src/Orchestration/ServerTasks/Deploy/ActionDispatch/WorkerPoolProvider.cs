/*
 * Resolves worker pools in two ways. Lookup by id goes through the leaser factory, which also
 * receives the deployment target in context. Lookup by name or id goes through the worker pool
 * document store inside a unit of work and yields null when nothing matches.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Persistence;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.MessageContracts.Features.WorkerPools;
using CalvaDor.Orchestration.Workers;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;

public class WorkerPoolProvider : IWorkerPoolProvider
{
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;
    public WorkerPoolProvider(IWorkerLeaserFactory leaserFactory,IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        LeaserFactory = leaserFactory;
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }
        
    public IWorkerLeaserFactory LeaserFactory { get; }

    public async Task<WorkerPool?> GetPoolFromWorkerPoolId(WorkerPoolId? actionWorkerPoolId, ExecutionsDeploymentTarget? inContextOf, CancellationToken cancellationToken)
    {
        // The pool is taken from whatever leaser the factory returns for this id and target; this
        // method adds no resolution of its own.
        return (await LeaserFactory.GetLeaserForPool(actionWorkerPoolId, inContextOf, cancellationToken)).Pool;
    }


    public Task<WorkerPoolId?> GetWorkerPoolIdFromNameOrId(WorkerPoolIdOrName nameOrId, CancellationToken cancellationToken)
        => unitOfWorkExecutor.Execute<IDocumentStore<WorkerPool, string>, WorkerPoolId?>(async (workerPoolDocumentStore, ct) => (await workerPoolDocumentStore.GetOrNullAsync(nameOrId.Value, ct))?.Id.ToWorkerPoolId(), cancellationToken);
}
