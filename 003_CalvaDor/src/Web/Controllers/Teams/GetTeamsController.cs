/*
 * Serves GET teams by passing the bound GetTeamsRequest to the mediator and returning the
 * ResourceCollection from its response, unlike teams/all, which returns a bare collection.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Teams.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts;
using CalvaDor.Web.Infrastructure.Binders;

namespace CalvaDor.Web.Controllers.Teams
{
    public class GetTeamsController : MixedScopedApiController
    {
        readonly IMediator mediator;

        public GetTeamsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The parameter attribute names Ids for the comma-delimited binder from
        /// Infrastructure.Binders.
        /// </summary>
        [HttpGet("teams")]
        public async Task<ResourceCollection<TeamResource>> GetTeams([StringDelimitedByCommaSupportEnabled("Ids")] GetTeamsRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);
            return response.Teams;
        }
    }
}
