/*
 * Reports the scheduler's overall status by forwarding the bound request to the mediator and
 * returning the resource carried in its response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ScheduledJobs.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ScheduledJobs
{
    public class GetScheduledJobsStatusController : SystemScopedApiController
    {
        private readonly IMediator mediator;

        public GetScheduledJobsStatusController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// This is the bare scheduler root route; the start, stop, trigger and per-job log routes
        /// sit beneath it in sibling controllers.
        /// </summary>
        [HttpGet("scheduler")]
        public async Task<Core.Resources.SchedulerStatusResource> GetScheduledJobsStatus(GetScheduledJobsStatusRequest request, CancellationToken cancellationToken)
        {
            var resource = await mediator.Request<GetScheduledJobsStatusRequest, GetScheduledJobsStatusResponse>(request, cancellationToken);
            return resource.Resource;
        }
    }
}
