/*
 * Handles POST to teams by sending the bound CreateTeamCommand through the mediator and answering
 * with a Created result for the new team.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Resources;
using Octopus.Core.Resources.Teams;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Teams
{
    public class CreateTeamController : MixedScopedApiController
    {
        readonly IMediator mediator;

        public CreateTeamController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("teams")]
        public async Task<CreatedResult<TeamResource>> CreateTeam(CreateTeamCommand command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do(command, cancellationToken);
            // Url.Content turns the team's Self link into the Location URL, and the same team
            // resource becomes the response body.
            return Created(Url.Content(response.Team.Links["Self"].ToString()), response.Team);
        }
    }
}
