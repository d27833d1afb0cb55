/*
 * Serves GET teams/all by sending GetAllTeamsRequest through the mediator and returning the plain
 * team collection, with no resource-collection wrapper.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Teams.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Teams
{
    public class GetAllTeamsController : MixedScopedApiController
    {
        readonly IMediator mediator;

        public GetAllTeamsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The literal segment all takes routing precedence over the teams/{id} template, so this
        /// path never reaches the by-id action.
        /// </summary>
        [HttpGet("teams/all")]
        public async Task<IReadOnlyCollection<TeamResource>> GetAllTeams_Legacy(GetAllTeamsRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);
            return response.Teams;
        }
    }
}
