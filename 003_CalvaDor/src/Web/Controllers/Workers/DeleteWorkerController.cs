/*
 * Handles DELETE on workers/{id} by sending the bound DeleteWorkerCommand through the mediator
 * with the request's cancellation token.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Workers.MessageContracts;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Workers
{
    public class DeleteWorkerController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public DeleteWorkerController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpDelete("workers/{id}")]
        public async Task DeleteWorker(DeleteWorkerCommand command, CancellationToken cancellationToken)
        {
            // The DeleteWorkerResponse is discarded and the action returns no body. Exceptions
            // from the mediator propagate to the caller.
            await mediator.Do<DeleteWorkerCommand, DeleteWorkerResponse>(command, cancellationToken);
        }
    }
}
