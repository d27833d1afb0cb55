/*
 * Returns a worker's MachineConnectionStatus at workers/{id}/connection. The bound request goes
 * through the mediator, and the response is unwrapped to ConnectionStatus.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Workers.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Web.Controllers.Workers
{
    public class GetWorkerConnectionStatusController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetWorkerConnectionStatusController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The worker id comes from the route; the extra "connection" segment keeps this route
        /// apart from workers/{id}.
        /// </summary>
        [HttpGet("workers/{id}/connection")]
        public async Task<MachineConnectionStatus> GetWorkerConnectionStatus(GetWorkerConnectionStatusRequest request, CancellationToken cancellationToken)
        {
            // Only ConnectionStatus is taken from the response.
            var response = await mediator.Request<GetWorkerConnectionStatusRequest, GetWorkerConnectionStatusResponse>(request, cancellationToken);
            return response.ConnectionStatus;
        }
    }
}
