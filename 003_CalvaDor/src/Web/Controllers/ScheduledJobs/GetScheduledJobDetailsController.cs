/*
 * Returns details and logs for one scheduled job, identified by the name route segment. It
 * forwards the bound request through the mediator and unwraps the resource from the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ScheduledJobs.MessageContracts;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;

namespace CalvaDor.Web.Controllers.ScheduledJobs
{
    public class GetScheduledJobDetailsController : SystemScopedApiController
    {
        private readonly IMediator mediator;

        public GetScheduledJobDetailsController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The longer route scheduler/{name}/logs/raw belongs to a separate controller that returns
        /// log text as a file download instead of this resource.
        /// </summary>
        [HttpGet("scheduler/{name}/logs")]
        public async Task<ScheduledTaskDetailsResource> GetScheduledJobDetails(GetScheduledJobDetailsRequest request, CancellationToken cancellationToken)
        {
            var resource = await mediator.Request<GetScheduledJobDetailsRequest, GetScheduledJobDetailsResponse>(request, cancellationToken);
            return resource.Resource;
        }
    }
}
