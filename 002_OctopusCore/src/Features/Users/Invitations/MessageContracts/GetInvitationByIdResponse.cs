/*
 * Response message that returns a single invitation resource fetched by its ID, through a required
 * InvitationResource property set by the public constructor.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Users.Invitations.MessageContracts;

public class GetInvitationByIdResponse : IResponse
{
    protected GetInvitationByIdResponse()
    {   
    }
    
    public GetInvitationByIdResponse(InvitationResource invitationResource)
    {
        InvitationResource = invitationResource;
    }

    [Required] public InvitationResource InvitationResource { get; set; }
}
