/*
 * Handles a command that carries a batch of frontend telemetry. It forwards the whole command to
 * the Amplitude service together with the command's forwarded IP address, then returns an empty
 * response.
 */
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using Serilog;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry;

public class ProcessBehaviouralTelemetryBatchCommandHandler :
    IHandleCommand<ProcessBehaviouralTelemetryBatchCommand, ProcessBehaviouralTelemetryBatchResponse>
{
    readonly IAmplitudeAnalyticsService analyticsService;
    readonly ILogger logger;

    public ProcessBehaviouralTelemetryBatchCommandHandler(IAmplitudeAnalyticsService analyticsService, ILogger logger)
    {
        this.analyticsService = analyticsService;
        this.logger = logger;
    }

    public async Task<ProcessBehaviouralTelemetryBatchResponse> Handle(ProcessBehaviouralTelemetryBatchCommand command, CancellationToken cancellationToken)
    {
        // Send the events via the amplitude http batch api
        await analyticsService.PostEventBatchForFrontend(command, cancellationToken, command.ForwardingForIpAddress);
        
        // There is no try/catch, unlike in the event handlers. A failure in
        // PostEventBatchForFrontend propagates to the command's caller, and this response is only
        // returned after the post completes.
        return new ProcessBehaviouralTelemetryBatchResponse();
    }
}
