/*
 * Response contract returning the modified team as a single required TeamResource.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Teams.MessageContracts
{
    [MessageContract]
    public class ModifyTeamResponse
    {
        protected ModifyTeamResponse()
        {
        }

        public ModifyTeamResponse(TeamResource team)
        {
            Team = team;
        }

        [Required]
        public TeamResource Team { get; set; }
    }
}
