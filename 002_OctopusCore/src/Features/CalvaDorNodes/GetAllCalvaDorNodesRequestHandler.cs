/*
 * Lists every stored node through a read-only store, sorted by name and mapped to resource
 * objects.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Features.CalvaDorNodes.MessageContracts;
using Octopus.Core.Features.CalvaDorNodes.Mapping;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;

namespace Octopus.Core.Features.CalvaDorNodes
{
    public class GetAllCalvaDorNodesRequestHandler(IReadOnlyDocumentStore<CalvaDorNode, string> calvaDorNodes) : IHandleRequest<GetAllCalvaDorNodesRequest, GetAllCalvaDorNodesResponse>
    {
        public async Task<GetAllCalvaDorNodesResponse> Handle(GetAllCalvaDorNodesRequest request, CancellationToken cancellationToken)
        {
            // Sorting runs inside the store query before ToListAsync materialises the results, and
            // the mapping to resources runs in memory afterwards, so an empty store yields an
            // empty array.
            return new GetAllCalvaDorNodesResponse(
                (await calvaDorNodes.Query().OrderBy(n => n.Name).ToListAsync(cancellationToken)).Select(n => n.ToCalvaDorNodeResource()).ToArray()
            );
        }
    }
}
