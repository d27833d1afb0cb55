/*
 * Serves a filtered, paged list of lifecycles: it filters by id and partial name, orders by name,
 * and fetches one page plus a count. It then wraps the mapped page in a paginated collection tied
 * to the space's lifecycle index route.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using Octopus.Core.Features.Lifecycles.MessageContracts;
using Octopus.Core.Features.Lifecycles.Mapping;
using Octopus.Core.Persistence;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Routes;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.Lifecycles;

class GetLifecyclesRequestHandler : IHandleRequest<GetLifecyclesRequest, GetLifecyclesResponse>
{
    readonly IReadOnlyDocumentStore<Lifecycle, string> lifecycleDocumentStore;

    public GetLifecyclesRequestHandler(IReadOnlyDocumentStore<Lifecycle, string> lifecycleDocumentStore)
    {
        this.lifecycleDocumentStore = lifecycleDocumentStore;
    }

    public async Task<GetLifecyclesResponse> Handle(GetLifecyclesRequest request, CancellationToken cancellationToken)
    {
        var (skip, take) = request.GetPaginationValues();

        // Filtering and ordering come before ToListWithCountAsync, so the page is cut from the
        // sorted, filtered set; the second value is the count taken before skip and take.
        var (paginatedLifecycles, itemsBeforePagination) = await lifecycleDocumentStore
            .Query()
            .FilterByIds(request.Ids)
            .FilterByPartialName(request.PartialName)
            .OrderBy(x => x.Name)
            .ToListWithCountAsync(skip, take, cancellationToken);

        var resourceList = paginatedLifecycles.Select(l => l.ToLifecycleResource());

        // The request itself is passed along with the route, the page bounds and the count taken
        // before paging.
        return new GetLifecyclesResponse(
            resourceList.ToPaginatedCollection(
                Route.Api.ForSpace(request.SpaceId).Lifecycles.Index,
                skip,
                take,
                itemsBeforePagination,
                request));
    }
}
