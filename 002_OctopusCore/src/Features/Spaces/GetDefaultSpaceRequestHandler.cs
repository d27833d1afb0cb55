/*
 * Looks up the space flagged IsDefault and returns it as a mapped resource. When no space carries
 * the flag, the response's DefaultSpace is null.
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
    public class GetDefaultSpaceRequestHandler : IHandleRequest<GetDefaultSpaceRequest, GetDefaultSpaceResponse>
    {
        readonly IReadOnlyDocumentStore<Space, string> spaceDocumentStore;
        readonly ICreateSpaceResourceFromSpace spaceResourceCreator;


        public GetDefaultSpaceRequestHandler(IReadOnlyDocumentStore<Space, string> spaceDocumentStore, ICreateSpaceResourceFromSpace spaceResourceCreator)
        {
            this.spaceDocumentStore = spaceDocumentStore;
            this.spaceResourceCreator = spaceResourceCreator;
        }

        public async Task<GetDefaultSpaceResponse> Handle(GetDefaultSpaceRequest request, CancellationToken cancellationToken)
        {
            // No ordering is applied, so if several spaces were flagged default the result is
            // whichever one the store returns first.
            var space = await spaceDocumentStore.Query().Where(s => s.IsDefault).FirstOrDefaultAsync(cancellationToken);

            // The resource creator is awaited only when a space was found, which keeps a null
            // space out of Create.
            return new GetDefaultSpaceResponse()
            {
                DefaultSpace = space == null ? null : await spaceResourceCreator.Create(space, cancellationToken)
            };
        }
    }
}
