/*
 * Returns the event groups for a GET at events/groups, taking the EventGroups list from the
 * mediator's response and sending only that.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Events.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.Events
{
    public class GetEventGroupsController : MixedScopedApiController
    {
        readonly IMediator mediator;

        public GetEventGroupsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// AllowAnonymous opens this endpoint to unauthenticated callers, as with the document
        /// types endpoint.
        /// </summary>
        [AllowAnonymous]
        [HttpGet("events/groups")]
        public async Task<IReadOnlyList<EventGroupResource>> GetEventGroups(GetEventGroupsRequest request, CancellationToken cancellationToken)
        {
            var result = await mediator.Request(request, cancellationToken);
            // The rest of the response is discarded, and the list is exposed through a read-only
            // type.
            return result.EventGroups;
        }
    }
}
