/*
 * Lists workers through two GET routes that share one filter set. The workers route goes through
 * the mediator and returns a ResourceCollection, while workers/v2 returns the mediator's whole
 * GetWorkersResponseV2.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Workers.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.Web.Infrastructure.Binders;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Controllers.Workers
{
    public class GetWorkersController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetWorkersController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// WorkerPoolIds, ShellNames, OperatingSystemNames, HealthStatuses, CommStyles and Ids are
        /// listed for comma-delimited binding; the v2 action lists the same six, and a filter added
        /// to one should be mirrored on the other.
        /// </summary>
        [HttpGet("workers")]
        public async Task<ResourceCollection<WorkerResource>> GetWorkers(
            [StringDelimitedByCommaSupportEnabled("WorkerPoolIds", "ShellNames", "OperatingSystemNames", "HealthStatuses", "CommStyles", "Ids")]
            GetWorkersRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request<GetWorkersRequest, GetWorkersResponse>(request, cancellationToken);
            return response.Workers;
        }

        /// <summary>
        /// This overload shares the method name GetWorkers and is told apart by its route and
        /// request type. It returns the full response object rather than unwrapping one property.
        /// </summary>
        [HttpGet("workers/v2")]
        public async Task<GetWorkersResponseV2> GetWorkers(
            [StringDelimitedByCommaSupportEnabled("WorkerPoolIds", "ShellNames", "OperatingSystemNames", "HealthStatuses", "CommStyles", "Ids")]
            GetWorkersRequestV2 request, CancellationToken cancellationToken)
        {
            // The mediator result is passed through as is, so every field of GetWorkersResponseV2
            // reaches the client.
            var response = await mediator.Request<GetWorkersRequestV2, GetWorkersResponseV2>(request, cancellationToken);
            return response;
        }
    }
}
