/*
 * Serves GET events/agents by handing the bound GetEventAgentsRequest to the mediator and
 * returning the agents from its response as a list. The controller keeps no state beyond the
 * injected mediator, and [AllowAnonymous] lets the route run without an authenticated user.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Events.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Events
{
    public class GetEventAgentsController: MixedScopedApiController
    {
        readonly IMediator mediator;
        
        public GetEventAgentsController(IMediator mediator)
        {
            this.mediator = mediator;
        }
        
        [AllowAnonymous]
        [HttpGet("events/agents")]
        public async Task<IReadOnlyList<EventAgentResource>> GetEventAgents(GetEventAgentsRequest request,
            CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetEventAgentsRequest, GetEventAgentsResponse>(request, cancellationToken);
            // ToList copies the agents into a List, which satisfies the IReadOnlyList return type.
            return response.EventAgents.ToList();
        }
    }
}
