/*
 * Triggers the scheduler through its route: the bound command goes through the mediator, and the
 * handler's message is returned as plain text.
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
    public class TriggerScheduledJobController : SystemScopedApiController
    {
        private readonly IMediator mediator;

        public TriggerScheduledJobController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        /// <summary>
        /// The route has no parameter segments, so anything the command needs must be bound from
        /// elsewhere in the request.
        /// </summary>
        [HttpGet("scheduler/trigger")]
        [OpenApiResponse(typeof(string), 200, "Success", new[] { "text/plain", "application/json" })]
        public async Task<ContentResult> TriggerScheduledJob(TriggerScheduledJobCommand command, CancellationToken cancellationToken)
        {
            var resource = await mediator.Do<TriggerScheduledJobCommand, TriggerScheduledJobResponse>(command, cancellationToken);
            return Content(resource.Message, "text/plain");
        }
    }
}
