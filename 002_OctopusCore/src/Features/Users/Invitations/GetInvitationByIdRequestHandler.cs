/*
 * Loads one invitation by its id and returns it mapped to an InvitationResource.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Users.Invitations.MessageContracts;
using Octopus.Core.Mapping.Mappings.InvitationMappings;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Users.Invitations
{
    public class GetInvitationByIdRequestHandler : IHandleRequest<GetInvitationByIdRequest, InvitationResource>
    {
        readonly IReadOnlyDocumentStore<Invitation, InvitationId> invitationDocumentStore;

        public GetInvitationByIdRequestHandler(IReadOnlyDocumentStore<Invitation, InvitationId> invitationDocumentStore)
        {
            this.invitationDocumentStore = invitationDocumentStore;
        }

        public async Task<InvitationResource> Handle(GetInvitationByIdRequest request, CancellationToken cancellationToken)
        {
            // This store is keyed by InvitationId, so request.Id is passed as it is; the request's
            // SpaceId is not read here.
            var invitation = await invitationDocumentStore.GetAsync(request.Id, cancellationToken);
            return invitation.ToInvitationResource();
        }
    }
}
