/*
 * Returns one page of spaces, filtered by the request's ids and partial name and sorted by name.
 * The total match count comes back with the page and is used to build a paginated collection
 * linked to the system spaces index route.
 */
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Mapping.Mappings.SpaceMappings;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.Core.Infrastructure;
using Octopus.Core.Routes;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Spaces
{
    public class GetSpacesRequestHandler : IHandleRequest<GetSpacesRequest, GetSpacesResponse>
    {
        readonly IReadOnlyDocumentStore<Space, string> spaces;
        readonly ICreateSpaceResourceFromSpace spaceResourceCreator;

        public GetSpacesRequestHandler(IReadOnlyDocumentStore<Space, string> spaces, ICreateSpaceResourceFromSpace spaceResourceCreator)
        {
            this.spaces = spaces;
            this.spaceResourceCreator = spaceResourceCreator;
        }

        public async Task<GetSpacesResponse> Handle(GetSpacesRequest request, CancellationToken cancellationToken)
        {
            // Skip and take come from the request through GetPaginationValues, which is given 0
            // and 30.
            var (skip, take) = request.GetPaginationValues(0, 30);

            // Ordering precedes the skip and take, so each page is a slice of the name-sorted
            // matches. With skip 30, take 30 and 75 matches, this page holds the 31st to 60th
            // spaces and total is 75.
            var (resources, total) = await spaces.Query()
                .FilterByIds(request.Ids)
                .FilterByPartialName(request.PartialName)
                .OrderBy(x => x.Name)
                .ToListWithCountAsync(skip, take, cancellationToken);

            return new GetSpacesResponse(
                (await spaceResourceCreator.CreateMany(resources, cancellationToken))
                .ToPaginatedCollection(Route.Api.ForSystem().Spaces.Index, skip, take, total, request));
        }
    }
}
