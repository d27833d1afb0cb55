/*
 * Serves GET events/{id} by sending the bound GetEventRequest through the mediator and returning
 * the EventResource from its response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Events.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Events
{
    public class GetEventController: MixedScopedApiController
    {
        readonly IMediator mediator;
        
        public GetEventController(IMediator mediator)
        {
            this.mediator = mediator;
        }
        
        /// <summary>
        /// Unlike the agent and category routes, this action has no AllowAnonymous, so it does not
        /// opt out of authorization.
        /// </summary>
        [HttpGet("events/{id}")]
        public async Task<EventResource> GetEvent(GetEventRequest request,
            CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetEventRequest, GetEventResponse>(request, cancellationToken);
            return response.EventResource;
        }
    }
}
