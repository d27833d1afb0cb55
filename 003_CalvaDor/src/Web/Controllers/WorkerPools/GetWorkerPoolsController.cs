/*
 * Lists worker pools at workerpools as a ResourceCollection. The bound GetWorkerPoolsRequest,
 * which takes comma-delimited Ids, goes through the mediator.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.WorkerPools.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.WorkerPools;
using CalvaDor.Web.Infrastructure.Binders;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Controllers.WorkerPools
{
    public class GetWorkerPoolsController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetWorkerPoolsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Unlike workerpools/all, this action returns a ResourceCollection wrapper rather than a
        /// plain read-only collection, and it carries no caching attribute.
        /// </summary>
        [HttpGet("workerpools")]
        public async Task<ResourceCollection<WorkerPoolResource>> GetWorkerPools(
            [StringDelimitedByCommaSupportEnabled("Ids")] GetWorkerPoolsRequest request, CancellationToken cancellationToken)
        {
            // Ids is the only property listed for comma-delimited binding; any other filters on
            // GetWorkerPoolsRequest bind normally.
            var response = await mediator.Request<GetWorkerPoolsRequest, GetWorkerPoolsResponse>(request, cancellationToken);
            return response.WorkerPools;
        }
    }
}
