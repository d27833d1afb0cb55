/*
 * Returns one interruption for GET interruptions/{id}. The bound request goes to the mediator as a
 * query, and only the Resource from its response is sent back.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Interruptions.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Interruptions
{
    public class GetInterruptionByIdController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetInterruptionByIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The {id} route segment is the value available for binding into the request.
        /// </summary>
        [HttpGet("interruptions/{id}")]
        public async Task<InterruptionResource> GetInterruptionById(GetInterruptionByIdRequest request, CancellationToken cancellationToken) =>
            (await mediator.Request(request, cancellationToken)).Resource;
    }
}
