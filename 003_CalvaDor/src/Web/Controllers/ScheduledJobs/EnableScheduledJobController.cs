/*
 * Starts the scheduler when its route is called, sending the bound command to the mediator and
 * returning the handler's message as plain text.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.ScheduledJobs.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Web.Swagger;

namespace CalvaDor.Web.Controllers.ScheduledJobs
{
    public class EnableScheduledJobController : SystemScopedApiController
    {
        private readonly IMediator mediator;

        public EnableScheduledJobController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// A GET request causes a state change here, mirroring the scheduler/stop route.
        /// </summary>
        [HttpGet("scheduler/start")]
        [OpenApiResponse(typeof(string), 200, "Success", new[] { "text/plain", "application/json" })]
        public async Task<ContentResult> EnableScheduledJob(EnableScheduledJobCommand command, CancellationToken cancellationToken)
        {
            var resource = await mediator.Do<EnableScheduledJobCommand, EnableScheduledJobResponse>(command, cancellationToken);
            // The handler's Message string is the entire response body; no JSON wrapper is added.
            return Content(resource.Message, "text/plain");
        }
    }
}
