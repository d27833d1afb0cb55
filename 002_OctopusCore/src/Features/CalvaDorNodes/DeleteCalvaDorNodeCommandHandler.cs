/*
 * Deletes one stored node by its identifier: the handler loads the node document from the store,
 * removes that document, and returns an empty response.
 */
using Octopus.Core.Features.CalvaDorNodes.MessageContracts;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.CalvaDorNodes
{
    public class DeleteCalvaDorNodeCommandHandler(IDocumentStore<CalvaDorNode, string> calvaDorNodeDocumentStore)
        : IHandleCommand<DeleteCalvaDorNodeCommand, DeleteCalvaDorNodeResponse>
    {
        public async Task<DeleteCalvaDorNodeResponse> Handle(DeleteCalvaDorNodeCommand command, CancellationToken cancellationToken)
        {
            // The identifier is unwrapped to its raw string value because the store is keyed by
            // string.
            var node = await calvaDorNodeDocumentStore.GetAsync(command.Id.Value, cancellationToken);
            await calvaDorNodeDocumentStore.Remove(node, cancellationToken);

            return new DeleteCalvaDorNodeResponse();
        }
    }
}
