/*
 * Request contract for one user's team memberships. UserId is required and SpaceId is optional,
 * and being IMixedScoped lets the request be made with or without a space.
 */
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Teams.MessageContracts
{
    [MessageContract]
    public class GetTeamMembershipByUserIdRequest : IRequest<GetTeamMembershipByUserIdRequest,
        GetTeamMembershipByUserIdResponse>, IMixedScoped
    {
        [Optional]
        public SpaceId SpaceId { get; set; }

        [Required]
        public UserId UserId { get; set; }
    }
}
