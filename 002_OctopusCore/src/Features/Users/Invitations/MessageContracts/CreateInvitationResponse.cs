/*
 * Response message that returns the invitation resource created by an invitation request, through
 * a required InvitationResource property set by the public constructor.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using Octopus.Core.Resources;

namespace Octopus.Core.Features.Users.Invitations.MessageContracts;

public class CreateInvitationResponse : IResponse
{
    protected CreateInvitationResponse()
    {
    }

    public CreateInvitationResponse(InvitationResource invitationResource)
    {
        InvitationResource = invitationResource;
    }

    [Required] public InvitationResource InvitationResource { get; set; }
}
