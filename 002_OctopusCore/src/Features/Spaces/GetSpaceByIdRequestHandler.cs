/*
 * Fetches one space by the identifier in the request and wraps its mapped resource in the
 * response. The store lookup completes before mapping starts, and its result goes straight to the
 * resource creator.
 */
using System.Threading.Tasks;
using Octopus.Core.Mapping.Mappings.SpaceMappings;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.Features.Spaces
{
    public class GetSpaceByIdRequestHandler : IHandleRequest<GetSpaceByIdRequest, GetSpaceByIdResponse>
    {
        readonly IReadOnlyDocumentStore<Space, string> spaces;
        readonly ICreateSpaceResourceFromSpace spaceResourceCreator;

        public GetSpaceByIdRequestHandler(IReadOnlyDocumentStore<Space, string> spaces, ICreateSpaceResourceFromSpace spaceResourceCreator)
        {
            this.spaces = spaces;
            this.spaceResourceCreator = spaceResourceCreator;
        }

        public async Task<GetSpaceByIdResponse> Handle(GetSpaceByIdRequest request, CancellationToken cancellationToken)
        {
            // The request carries a wrapped identifier, so its Value string is what the
            // string-keyed store is queried with.
            var space = await spaces.GetAsync(request.Id.Value, cancellationToken);

            return new GetSpaceByIdResponse(await spaceResourceCreator.Create(space, cancellationToken));
        }
    }
}
