/*
 * Response contract that carries every returned team as a TeamResource in a read-only collection.
 * Teams is marked Required and is set from the public constructor's argument.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Teams.MessageContracts
{
    [MessageContract]
    public class GetAllTeamsResponse
    {
        protected GetAllTeamsResponse()
        {
        }

        public GetAllTeamsResponse(IReadOnlyCollection<TeamResource> teams)
        {
            Teams = teams;
        }

        [Required] public IReadOnlyCollection<TeamResource> Teams { get; set; }
    }
}
