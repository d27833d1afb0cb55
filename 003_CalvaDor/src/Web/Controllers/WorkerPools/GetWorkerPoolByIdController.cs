/*
 * Returns one worker pool at workerpools/{id}. The bound GetWorkerPoolByIdRequest goes to the
 * mediator, and the response's WorkerPool is returned.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.WorkerPools;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Controllers.WorkerPools
{
    public class GetWorkerPoolByIdController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetWorkerPoolByIdController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("workerpools/{id}")]
        public async Task<WorkerPoolResource> GetWorkerPoolById(GetWorkerPoolByIdRequest request, CancellationToken cancellationToken)
        {
            // Only the WorkerPool property of the response is returned; any other data on
            // GetWorkerPoolByIdResponse is dropped before serialization.
            var response = await mediator.Request<GetWorkerPoolByIdRequest, GetWorkerPoolByIdResponse>(request, cancellationToken);
            return response.WorkerPool;
        }
    }
}
