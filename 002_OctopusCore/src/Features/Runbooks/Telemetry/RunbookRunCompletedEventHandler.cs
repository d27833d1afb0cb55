/*
 * Forwards runbook run events from the message bus to the telemetry service, passing on only
 * completion events.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Features.Runbooks.Telemetry.ExtensionMethods;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.Extensibility.Mediator;
using NServiceBus;

namespace Octopus.Core.Features.Runbooks.Telemetry
{
    /// <summary>
    /// Registers this handler on the endpoint named by the attribute, where runbook run events are
    /// delivered.
    /// </summary>
    [Endpoint("MessageBusEndpoint")]
    public class RunbookRunCompletedEventHandler :
        IEventuallyHandleEvent<RunbookRunEventV2>
    {
        private readonly IRunbookTelemetryService runbooksTelemetryService;

        public RunbookRunCompletedEventHandler(IRunbookTelemetryService runbooksTelemetryService)
        {
            this.runbooksTelemetryService = runbooksTelemetryService;
        }

        public async Task Handle(RunbookRunEventV2 runbookRunEvent, CancellationToken cancellationToken)
        {
            // Only handles RunbookRun events of type RunbookRunCompleted.
            if (!runbookRunEvent.IsRunbookRunCompletionEvent())
                return;

            // The telemetry service builds and sends the completion event from the full run event.
            await runbooksTelemetryService.SendRunbookRunCompletedEvent(runbookRunEvent, cancellationToken);
        }
    }
}
