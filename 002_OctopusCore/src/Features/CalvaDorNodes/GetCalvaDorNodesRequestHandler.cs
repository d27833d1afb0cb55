/*
 * Answers a node list query with one page of nodes filtered by id and partial name and sorted by
 * name, returned as a paginated resource collection with its total count.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.CalvaDorNodes.Mapping;
using Octopus.Core.Features.CalvaDorNodes.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.CalvaDorNodes;

class GetCalvaDorNodesRequestHandler : IHandleRequest<GetCalvaDorNodesRequest, GetCalvaDorNodesResponse>
{
    readonly IReadOnlyDocumentStore<CalvaDorNode, string> calvaDorNodeDocumentStore;

    public GetCalvaDorNodesRequestHandler(IReadOnlyDocumentStore<CalvaDorNode, string> calvaDorNodeDocumentStore)
    {
        this.calvaDorNodeDocumentStore = calvaDorNodeDocumentStore;
    }

    public async Task<GetCalvaDorNodesResponse> Handle(GetCalvaDorNodesRequest request, CancellationToken cancellationToken)
    {
        // Skip and take come from the request, with 0 and 30 passed as the fallback values.
        var (skip, take) = request.GetPaginationValues(0, 30);

        // Typed ids become strings to match the store's string key.
        var ids = request.Ids.Select(i => i.ToString()).ToArray();

        // The count covers all matching nodes, not just the page, and sorting by name happens
        // before skip and take so pages follow a stable order.
        var (nodes, totalResults) = await calvaDorNodeDocumentStore.Query()
            .FilterByIds(ids)
            .FilterByPartialName(request.PartialName)
            .OrderBy(n => n.Name)
            .ToListWithCountAsync(skip, take, cancellationToken);

        // The partial name is passed along with the paging values and total when the collection is
        // built.
        var paginatedResourceCollection = nodes.Select(n => n.ToCalvaDorNodeResource())
            .ToPaginatedCollection(Route.Api.ForSystem().CalvaDorNodes.Index, skip, take, totalResults, request.PartialName);

        return new GetCalvaDorNodesResponse(paginatedResourceCollection);
    }
}
