/*
 * Stops the scheduler when its route is called: the bound command goes to the mediator, and the
 * handler's message comes back to the client as plain text.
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
    public class DisableScheduledJobController : SystemScopedApiController
    {
        private readonly IMediator mediator;

        public DisableScheduledJobController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// Uses GET even though it changes scheduler state, so a plain browser request or link can
        /// invoke it.
        /// </summary>
        [HttpGet("scheduler/stop")]
        [OpenApiResponse(typeof(string), 200, "Success", new[] { "text/plain", "application/json" })]
        public async Task<ContentResult> DisableScheduledJob(DisableScheduledJobCommand command, CancellationToken cancellationToken)
        {
            var resource = await mediator.Do<DisableScheduledJobCommand, DisableScheduledJobResponse>(command, cancellationToken);
            // Content fixes the type to text/plain, so the application/json alternative listed in
            // the OpenApiResponse attribute is not what this action itself produces.
            return Content(resource.Message, "text/plain");
        }
    }
}
