/*
 * Serves GET telemetry/lastTask on a system-scoped controller. GetLastTelemetryTaskRequest goes
 * through the mediator, and the TaskResource in the response's Task property is returned on its
 * own.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Telemetry.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.MessageContracts.Features.ServerTasks;

namespace CalvaDor.Web.Controllers.Telemetry
{
    public class GetLastTelemetryTaskController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public GetLastTelemetryTaskController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpGet("telemetry/lastTask")]
        public async Task<TaskResource> GetLastTelemetryTask(GetLastTelemetryTaskRequest request, CancellationToken cancellationToken)
        {
            var response = await mediator.Request(request, cancellationToken);
            // Only the task is returned; any other response data is dropped.
            return response.Task;
        }
    }
}
