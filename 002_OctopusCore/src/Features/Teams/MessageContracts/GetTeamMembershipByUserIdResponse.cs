/*
 * Response contract listing TeamMembership entries. Unlike its sibling responses it has no
 * parameterless constructor, so it can only be built in code by passing a membership collection.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Teams.MessageContracts
{
    [MessageContract]
    public class GetTeamMembershipByUserIdResponse
    {
        public GetTeamMembershipByUserIdResponse(IReadOnlyCollection<TeamMembership> teamMemberships)
        {
            TeamMemberships = teamMemberships;
        }

        [Required] public IReadOnlyCollection<TeamMembership> TeamMemberships { get; set; }
    }
}
