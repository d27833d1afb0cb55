/*
 * Deletes a lifecycle: the handler loads the lifecycle document by the id on the command, removes
 * that loaded document from the store, and returns an empty response.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Features.Lifecycles.MessageContracts;
using Octopus.Core.Persistence;
using Octopus.Core.Model.Lifecycles;

namespace Octopus.Core.Features.Lifecycles;

public class DeleteLifecycleCommandHandler : IHandleCommand<DeleteLifecycleCommand, DeleteLifecycleResponse>
{
    readonly IDocumentStore<Lifecycle, string> lifecycleDocumentStore;

    public DeleteLifecycleCommandHandler(IDocumentStore<Lifecycle, string> lifecycleDocumentStore)
    {
        this.lifecycleDocumentStore = lifecycleDocumentStore;
    }

    public async Task<DeleteLifecycleResponse> Handle(DeleteLifecycleCommand command, CancellationToken cancellationToken)
    {
        // Remove takes the document rather than an id, so the lookup has to run first; Value is
        // read without a null check.
        var lifecycle = await lifecycleDocumentStore.GetAsync(command.Id.Value, cancellationToken);
        await lifecycleDocumentStore.Remove(lifecycle, cancellationToken);
        return new DeleteLifecycleResponse();
    }
}
