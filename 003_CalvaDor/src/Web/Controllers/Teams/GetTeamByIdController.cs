/*
 * Serves GET teams/{id}: the mediator answers GetTeamByIdRequest, and only the Team property of
 * its response is returned.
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
    public class GetTeamByIdController : MixedScopedApiController
    {
        readonly IMediator mediator;

        public GetTeamByIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The action has no separate id parameter, so the route value can reach the handler only
        /// through the bound request object.
        /// </summary>
        [HttpGet("teams/{id}")]
        public async Task<TeamResource> GetTeamById(GetTeamByIdRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);
            return response.Team;
        }
    }
}
