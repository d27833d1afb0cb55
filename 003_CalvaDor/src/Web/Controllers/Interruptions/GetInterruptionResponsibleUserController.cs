/*
 * Reports who is responsible for an interruption via GET interruptions/{id}/responsible, asking
 * the mediator and passing back the Resource from its response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Interruptions.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Interruptions
{
    public class GetInterruptionResponsibleUserController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetInterruptionResponsibleUserController(IMediator mediator)
        {
            this.mediator = mediator;
        }
        
        [HttpGet("interruptions/{id}/responsible")]
        public async Task<IActionResult> GetInterruptionResponsibleUser(GetInterruptionResponsibleUserRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);
            // A null Resource still yields 200 OK, only with no body, instead of a 404, so callers
            // must handle an empty successful response.
            return response.Resource == null ? Ok() : Ok(response.Resource);
        }
    }
}
