/*
 * Returns one worker at workers/{id}. The bound GetWorkerByIdRequest goes to the mediator, and the
 * response's Worker is returned.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Workers.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Controllers.Workers
{
    public class GetWorkerByIdController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetWorkerByIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("workers/{id}")]
        public async Task<WorkerResource> GetWorkerById(GetWorkerByIdRequest request, CancellationToken cancellationToken)
        {
            // Only the Worker property of the response is returned; anything else on
            // GetWorkerByIdResponse is dropped.
            var response = await mediator.Request<GetWorkerByIdRequest, GetWorkerByIdResponse>(request, cancellationToken);
            return response.Worker;
        }
    }
}
