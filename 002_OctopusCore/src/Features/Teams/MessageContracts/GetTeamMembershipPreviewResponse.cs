/*
 * Response contract returning TeamMembershipPreview entries in an ordered read-only list. The list
 * is required and is set directly from the public constructor's argument.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Teams.MessageContracts
{
    [MessageContract]
    public class GetTeamMembershipPreviewResponse
    {
        protected GetTeamMembershipPreviewResponse()
        {
        }

        public GetTeamMembershipPreviewResponse(IReadOnlyList<TeamMembershipPreview> teamMemberships)
        {
            TeamMemberships = teamMemberships;
        }

        [Required] public IReadOnlyList<TeamMembershipPreview> TeamMemberships { get; set; }
    }
}
