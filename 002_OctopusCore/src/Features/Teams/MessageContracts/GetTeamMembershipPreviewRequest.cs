/*
 * Request contract describing a team by name, member user ids and external security groups so that
 * its memberships can be previewed. Those three are required. Space, team id, slug and description
 * are optional nullable values, so a preview can be requested without naming an existing team.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Attributes;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Teams;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Features.Teams.MessageContracts
{
    [MessageContract]
    public class GetTeamMembershipPreviewRequest : IRequest<GetTeamMembershipPreviewRequest,
        GetTeamMembershipPreviewResponse>
    {
        protected GetTeamMembershipPreviewRequest()
        {
        }

        /// <summary>
        /// The public constructor fills only the three required members. The optional ones are left
        /// null unless set through their setters.
        /// </summary>
        public GetTeamMembershipPreviewRequest(string name,
            ReferenceCollection<UserId> memberUserIds,
            NamedReferenceItemCollection externalSecurityGroups)
        {
            Name = name;
            MemberUserIds = memberUserIds;
            ExternalSecurityGroups = externalSecurityGroups;
        }

        [Optional]
        public SpaceId? SpaceId { get; set; }

        /// <summary>
        /// Id is nullable, which lets a preview request leave out any team id.
        /// </summary>
        [Optional]
        public TeamId? Id { get; set; }
        [Required]
        public string Name { get; set; }
        [Optional]
        public string? Slug { get; set; }
        [Optional]
        public string? Description { get; set; }
        [Required]
        public ReferenceCollection<UserId> MemberUserIds { get; set; }
        [Required]
        public NamedReferenceItemCollection ExternalSecurityGroups { get; set; }
    }
}
