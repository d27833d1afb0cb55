/*
 * Returns one page of library variable sets, filtered by ids, partial name and content type and
 * sorted by name. The response is a paginated collection whose links point at the space's library
 * variable sets index route. The page is defined by skip and take values taken from the request,
 * with 0 and 30 passed as defaults. One query call returns both the page's items and the total
 * count of matches, which the collection needs to describe the paging.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using Octopus.Core.Extensions;
using Octopus.Core.Features.LibraryVariableSets.MessageContracts;
using Octopus.Core.Infrastructure;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.Routes;
using Octopus.Core.Features.LibraryVariableSets.Mapping;

namespace Octopus.Core.Features.LibraryVariableSets
{
    class GetLibraryVariableSetsRequestHandler : IHandleRequest<GetLibraryVariableSetsRequest, GetLibraryVariableSetsResponse>
    {
        readonly IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore;

        public GetLibraryVariableSetsRequestHandler(IReadOnlyDocumentStore<LibraryVariableSet, string> libraryVariableSetDocumentStore)
        {
            this.libraryVariableSetDocumentStore = libraryVariableSetDocumentStore;
        }

        public async Task<GetLibraryVariableSetsResponse> Handle(GetLibraryVariableSetsRequest request, CancellationToken cancellationToken)
        {
            // For example, if the request gives no paging values, the defaults likely give skip 0
            // and take 30, which is the first 30 sets by name.
            var (skip, take) = request.GetPaginationValues(0, 30);
            // Ordering by Name before skip and take keeps page boundaries in a predictable order
            // across requests.
            var (items, totalResults) = await libraryVariableSetDocumentStore.Query()
                                                                       .FilterByIds(request.Ids)
                                                                       .FilterByPartialName(request.PartialName)
                                                                       .FilterByContentType(request.ContentType)
                                                                       .OrderBy(s => s.Name)
                                                                       .ToListWithCountAsync(skip, take, cancellationToken);
            
            // The collection is built from skip, take, the total count and the request itself,
            // with the link base taken from the request's space.
            return new GetLibraryVariableSetsResponse(
                items.Select((LibraryVariableSet l) => l.ToLibraryVariableSetResource())
                     .ToPaginatedCollection(Route.Api.ForSpace(request.SpaceId).LibraryVariableSets.Index, skip, take, totalResults, request));
        }
    }
}
