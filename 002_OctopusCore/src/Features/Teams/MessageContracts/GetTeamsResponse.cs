/*
 * Response contract wrapping the ResourceCollection of TeamResource returned for a team search.
 * The collection is required and is set from the public constructor.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Teams.MessageContracts
{
    [MessageContract]
    public class GetTeamsResponse
    {
        protected GetTeamsResponse()
        {
        }

        public GetTeamsResponse(ResourceCollection<TeamResource> teams)
        {
            Teams = teams;
        }

        [Required] public ResourceCollection<TeamResource> Teams { get; set; }
    }
}
