/*
 * Returns every stored space whose name matches the request's partial-name filter, sorted by name,
 * as mapped resources. The store query is fully materialised first. The whole list then goes to
 * the resource creator in one CreateMany call, so the response carries all matches with no paging.
 */
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Mapping.Mappings.SpaceMappings;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Persistence;
using Octopus.Core.Features.Spaces.MessageContracts;
using CalvaDor.Extensibility.Mediator;


namespace Octopus.Core.Features.Spaces
{
    public class GetAllSpacesRequestHandler : IHandleRequest<GetAllSpacesRequest, GetAllSpacesResponse>
    {
        readonly IReadOnlyDocumentStore<Space, string> spacesStore;
        readonly ICreateSpaceResourceFromSpace spaceResourceCreator;

        public GetAllSpacesRequestHandler(
            IReadOnlyDocumentStore<Space, string> spacesStore,
            ICreateSpaceResourceFromSpace spaceResourceCreator)
        {
            this.spacesStore = spacesStore;
            this.spaceResourceCreator = spaceResourceCreator;
        }

        public async Task<GetAllSpacesResponse> Handle(GetAllSpacesRequest request, CancellationToken cancellationToken)
        {
            // Ordering is applied before materialising, so the list handed to CreateMany is
            // already in name order.
            var spaces = await spacesStore.Query().FilterByPartialName(request.PartialName).OrderBy(x => x.Name).ToListAsync(cancellationToken);

            return new GetAllSpacesResponse(await spaceResourceCreator.CreateMany(spaces, cancellationToken));
        }
    }
}
