/*
 * Accepts anonymous POSTs of behavioural telemetry batches at telemetry/process. It stamps each
 * command with the caller's original IP address, dispatches it through the mediator and replies
 * with AmplitudeOkResult. ApiExplorerSettings keeps the endpoint out of generated API
 * descriptions.
 */
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.Extensibility.Web.Extensions;
using CalvaDor.Orchestration.Logging;

namespace CalvaDor.Web.Controllers.Telemetry
{
    [ApiExplorerSettings(IgnoreApi = true)]
    public class ProcessBehaviouralTelemetryBatchController : SystemScopedApiController
    {
        readonly IMediator mediator;

        public ProcessBehaviouralTelemetryBatchController(IMediator mediator)
        {
            this.mediator = mediator;
        }

        [HttpPost, Route("telemetry/process"), AllowAnonymous]
        public async Task<AmplitudeOkResult> ProcessBehaviouralTelemetryBatch(ProcessBehaviouralTelemetryBatchCommand command,
            [FromServices] IOriginalClientIpAddressRetriever originalClientIpAddressRetriever,
            CancellationToken cancellationToken)
        {
            // This runs before dispatch so the handler sees the address from the retriever, which
            // overwrites whatever the model binder put in ForwardingForIpAddress.
            command.ForwardingForIpAddress = originalClientIpAddressRetriever.Get(HttpContext);
            
            await mediator.Do(command, cancellationToken);
            // Reached only if the handler completes without throwing.
            return new AmplitudeOkResult();
        }
    }
}
