/*
 * Reports deletion of a deployment target to the Amplitude service. Each
 * DeploymentTargetDeletedEvent is passed to the injected builder, which produces the analytics
 * payload, and the result is posted. There is no filtering. Any exception is logged as a warning
 * and not rethrown.
 */
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Resources.Machines.Events;
using CalvaDor.Extensibility.Mediator;
using Serilog;
using Octopus.Core.Util;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry;

[Endpoint("MessageBusEndpoint")]
public class SendAnalyticsForDeploymentTargetDeletion : IEventuallyHandleEvent<DeploymentTargetDeletedEvent>
{
    readonly IBuildAnalyticsEvents<DeploymentTargetDeletedEvent, DeploymentTargetDeletedAnalyticsEvent> analyticsEventBuilder;
    readonly IAmplitudeAnalyticsService analyticsService;
    readonly ILogger logger;

    public SendAnalyticsForDeploymentTargetDeletion(
        IBuildAnalyticsEvents<DeploymentTargetDeletedEvent, DeploymentTargetDeletedAnalyticsEvent> analyticsEventBuilder, 
        IAmplitudeAnalyticsService analyticsService,
        ILogger logger)
    {
        this.analyticsEventBuilder = analyticsEventBuilder;
        this.analyticsService = analyticsService;
        this.logger = logger;
    }

    public async Task Handle(DeploymentTargetDeletedEvent deploymentTargetDeletedEvent, CancellationToken cancellationToken)
    {
        try
        {
            // Every deletion event is built and posted. The post runs only if the build completes
            // without throwing.
            var analyticsEvent = await analyticsEventBuilder.Build(deploymentTargetDeletedEvent, cancellationToken);
            await analyticsService.PostBackendEvents(analyticsEvent, cancellationToken);
        }
        catch (Exception ex)
        {
            // The warning keeps the exception details, but the event is dropped and the handler
            // still completes normally.
            logger.Warning(ex, "Failed to send telemetry event");
        }
    }
}
