/*
 * Handles POST to workers. The bound CreateWorkerCommand goes through the mediator, and the new
 * worker is returned in a created result whose location comes from its Self link.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Workers.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Controllers.Workers
{
    public class CreateWorkerController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public CreateWorkerController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("workers")]
        public async Task<CreatedResult<WorkerResource>> CreateWorker(CreateWorkerCommand command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do<CreateWorkerCommand, CreateWorkerResponse>(command, cancellationToken);
            // Url.Content resolves the Self link against the application's base path. The created
            // Resource must carry a Self entry in Links.
            return Created(Url.Content(response.Resource.Links["Self"].ToString()), response.Resource);
        }
    }
}
