/*
 * Returns one page of proxies in a space, optionally narrowed to given ids and a partial name. The
 * proxies are sorted by name, mapped to resources and wrapped in a paginated collection with the
 * total count.
 */
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Proxies.Mapping;
using Octopus.Core.Features.Proxies.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Machines;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Proxies;

namespace Octopus.Core.Features.Proxies;

internal class GetProxiesRequestHandler :
    IHandleRequest<GetProxiesRequest, GetProxiesResponse>
{
    readonly IReadOnlyDocumentStore<Proxy, string> proxyDocumentStore;

    public GetProxiesRequestHandler(IReadOnlyDocumentStore<Proxy, string> proxyDocumentStore)
    {
        this.proxyDocumentStore = proxyDocumentStore;
    }

    public async Task<GetProxiesResponse> Handle(GetProxiesRequest request, CancellationToken cancellationToken)
    {
        // Passes 0 and 30 as the skip and take defaults for requests that leave them unset.
        var (skip, take) = request.GetPaginationValues(0, 30);
        // Ordering by name before skip and take keeps page boundaries consistent between calls.
        // The query returns both the page and the count of all matching proxies.
        var (proxyList, totalResults) = await proxyDocumentStore.Query()
            .FilterByIds<Proxy, ProxyId>(request.Ids)
            .FilterByPartialName(request.PartialName)
            .OrderBy(x => x.Name)
            .ToListWithCountAsync(skip, take, cancellationToken);

        var proxyResourceList = proxyList
            .Select(p => p.ToProxyResource())
            .ToList();

        var proxyResources = proxyResourceList.ToPaginatedCollection(Route.Api.ForSpace(request.SpaceId).Proxies.Index, skip, take, totalResults, request);
        return new GetProxiesResponse(proxyResources!);
    }
}
