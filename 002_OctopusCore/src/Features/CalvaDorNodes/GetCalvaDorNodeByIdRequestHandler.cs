/*
 * Looks up one node document by the key held in the request's Id and maps it to a node resource
 * for the response. The store lookup and the mapping are the only steps; no access check runs
 * here.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.CalvaDorNodes.Mapping;
using Octopus.Core.Features.CalvaDorNodes.MessageContracts;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.CalvaDorNodes;

public class GetCalvaDorNodeByIdRequestHandler : IHandleRequest<GetCalvaDorNodeByIdRequest, GetCalvaDorNodeByIdResponse>
{
    readonly IReadOnlyDocumentStore<Model.Clustering.CalvaDorNode, string> nodes;

    public GetCalvaDorNodeByIdRequestHandler(IReadOnlyDocumentStore<Model.Clustering.CalvaDorNode, string> nodes)
    {
        this.nodes = nodes;
    }

    public async Task<GetCalvaDorNodeByIdResponse> Handle(GetCalvaDorNodeByIdRequest request, CancellationToken cancellationToken)
    {
        // Id.Value is the plain string key the node store is indexed by.
        var node = await nodes.GetAsync(request.Id.Value, cancellationToken);

        return new GetCalvaDorNodeByIdResponse(node.ToCalvaDorNodeResource());
    }
}
