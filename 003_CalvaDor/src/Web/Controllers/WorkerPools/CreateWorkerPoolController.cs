/*
 * Handles POST to workerpools. The bound CreateWorkerPoolCommand is sent through the mediator as a
 * command, and the pool it returns comes back in a created result whose location is built from
 * that pool's own Self link.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Controllers.WorkerPools
{
    public class CreateWorkerPoolController : SpaceScopedWithDefaultSpaceApiController
    {
        /// <summary>
        /// Mediator supplied by constructor injection; each action here goes through it instead of
        /// touching storage directly.
        /// </summary>
        readonly IMediator mediator;

        public CreateWorkerPoolController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost("workerpools")]
        public async Task<CreatedResult<WorkerPoolResource>> CreateWorkerPool(CreateWorkerPoolCommand command, CancellationToken cancellationToken)
        {
            var response = await mediator.Do<CreateWorkerPoolCommand, CreateWorkerPoolResponse>(command, cancellationToken);
            // Url.Content resolves the Self link against the application's base path. The returned
            // pool must carry a Self entry in Links for the location to be built.
            return Created(Url.Content(response.WorkerPool.Links["Self"].ToString()), response.WorkerPool);
        }
    }
}
