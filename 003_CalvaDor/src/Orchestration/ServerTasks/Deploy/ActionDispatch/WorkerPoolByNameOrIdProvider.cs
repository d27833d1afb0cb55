/*
 * Resolves a worker pool name-or-id value to a WorkerPoolId. It loads the pool from the document
 * store inside a unit of work run by the executor, which supplies the store and a cancellation
 * token.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.WorkerPools;
using Octopus.Core.Persistence;
using CalvaDor.ExecutionsV2.Infrastructure.ExecutionProps;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.ActionDispatch;

public class WorkerPoolByNameOrIdProvider : IWorkerPoolByNameOrIdProvider
{
    private readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    public WorkerPoolByNameOrIdProvider(IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    public async Task<WorkerPoolId> GetWorkerPoolIdFromNameOrId(WorkerPoolIdOrName nameOrId, CancellationToken cancellationToken)
    {
        // The raw Value is passed straight to GetAsync as the lookup key, and the loaded pool's
        // own Id is converted and returned.
        return await unitOfWorkExecutor.Execute(
            async (IDocumentStore<WorkerPool, string> workerPoolStoreInner, CancellationToken ct) => { return (await workerPoolStoreInner.GetAsync(nameOrId.Value, ct)).Id.ToWorkerPoolId(); },
            cancellationToken);
    }
}
