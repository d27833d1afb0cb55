/*
 * Lists the workers of one pool at workerpools/{id}/workers. The bound
 * GetWorkersByWorkerPoolRequest goes through the mediator, and a ResourceCollection of workers is
 * returned.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.WorkerPools.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.Web.Infrastructure.Binders;
using Octopus.Core.Resources;

namespace CalvaDor.Web.Controllers.WorkerPools
{
    public class GetWorkersByWorkerPoolController : SpaceScopedWithDefaultSpaceApiController
    {
        readonly IMediator mediator;

        public GetWorkersByWorkerPoolController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The pool id comes from the route segment, while the filters listed for comma-delimited
        /// binding are ShellNames, OperatingSystemNames, DeploymentTargetTypes, HealthStatuses and
        /// CommStyles.
        /// </summary>
        [HttpGet("workerpools/{id}/workers")]
        public async Task<ResourceCollection<WorkerResource>> GetWorkersByWorkerPool(
            [StringDelimitedByCommaSupportEnabled("ShellNames", "OperatingSystemNames", "DeploymentTargetTypes", "HealthStatuses", "CommStyles")]
            GetWorkersByWorkerPoolRequest request, CancellationToken cancellationToken)
        {
            // Only the Workers collection is taken from the response.
            var response = await mediator.Request<GetWorkersByWorkerPoolRequest, GetWorkersByWorkerPoolResponse>(request, cancellationToken);
            return response.Workers;
        }
    }
}
