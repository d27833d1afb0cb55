/*
 * Returns a WorkerResource from workers/discover. The bound DiscoverWorkerRequest is forwarded to
 * the mediator, and the response is unwrapped to its Resource.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Workers.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Controllers.Workers
{
    public class DiscoverWorkerController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public DiscoverWorkerController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The literal "discover" segment takes routing precedence over workers/{id}, so this GET
        /// is not handled as a worker lookup.
        /// </summary>
        [HttpGet("workers/discover")]
        public async Task<WorkerResource> DiscoverWorker(DiscoverWorkerRequest request, CancellationToken cancellationToken)
        {
            // Only the Resource of the response is returned.
            var response = await mediator.Request<DiscoverWorkerRequest, DiscoverWorkerResponse>(request, cancellationToken);
            return response.Resource;
        }
    }
}
