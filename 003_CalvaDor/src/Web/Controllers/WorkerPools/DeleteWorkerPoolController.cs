/*
 * Handles DELETE on workerpools/{id} by sending the bound DeleteWorkerPoolCommand through the
 * mediator, passing the request's cancellation token along.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.WorkerPools;

namespace CalvaDor.Web.Controllers.WorkerPools
{
    public class DeleteWorkerPoolController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public DeleteWorkerPoolController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpDelete("workerpools/{id}")]
        public async Task DeleteWorkerPool(DeleteWorkerPoolCommand command, CancellationToken cancellationToken)
        {
            // The DeleteWorkerPoolResponse is awaited but discarded, so the action returns no
            // body. Any exception from the mediator call propagates to the caller unchanged.
            await mediator.Do<DeleteWorkerPoolCommand, DeleteWorkerPoolResponse>(command, cancellationToken);
        }
    }
}
