/*
 * Deletes a worker pool by loading it through its id and then removing that loaded document from
 * the store.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Persistence;
using Octopus.Core.Model.WorkerPools;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace Octopus.Core.Features.WorkerPools;

public class DeleteWorkerPoolCommandHandler : IHandleCommand<DeleteWorkerPoolCommand, DeleteWorkerPoolResponse>
{
    readonly IDocumentStore<WorkerPool, string> workerPoolStore;

    public DeleteWorkerPoolCommandHandler(IDocumentStore<WorkerPool, string> workerPoolStore)
    {
        this.workerPoolStore = workerPoolStore;
    }

    public async Task<DeleteWorkerPoolResponse> Handle(DeleteWorkerPoolCommand command, CancellationToken cancellationToken)
    {
        // The pool is fetched first because Remove takes the document rather than the id.
        var workerPool = await workerPoolStore.GetAsync(command.Id.Value, cancellationToken);
        await workerPoolStore.Remove(workerPool, cancellationToken, true);

        return new();
    }
}
