/*
 * Requests one invitation by its required InvitationId, with an optional SpaceId alongside.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Users.Invitations.MessageContracts
{
    [MessageContract]
    public class GetInvitationByIdRequest : IRequest<GetInvitationByIdRequest, InvitationResource>, IMixedScoped
    {
        protected GetInvitationByIdRequest()
        {
        }

        /// <summary>
        /// Sets only Id; SpaceId is assigned through its setter when it is needed.
        /// </summary>
        public GetInvitationByIdRequest(InvitationId id)
        {
            Id = id;
        }

        [Optional]
        public SpaceId SpaceId { get; set; }

        [Required]
        public InvitationId Id { get; set; }
    }
}
