/*
 * Reports deployment target creation to the Amplitude service. Batched
 * DeploymentTargetsCreatedEvent messages are built into analytics events by the injected builder
 * and then posted. Single DeploymentTargetCreatedEvent messages are converted into a one-target
 * batch and sent down the same path. Build and post failures are logged as warnings and swallowed.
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
public class SendAnalyticsForDeploymentTargetCreation :
    IEventuallyHandleEvent<DeploymentTargetsCreatedEvent>,
#pragma warning disable CS0618
    IEventuallyHandleEvent<DeploymentTargetCreatedEvent>
#pragma warning restore CS0618
{
    readonly IBuildAnalyticsEvents<DeploymentTargetsCreatedEvent, DeploymentTargetCreatedAnalyticsEvent> analyticsEventBuilder;
    readonly IAmplitudeAnalyticsService analyticsService;
    readonly ILogger logger;

    public SendAnalyticsForDeploymentTargetCreation(IBuildAnalyticsEvents<DeploymentTargetsCreatedEvent, DeploymentTargetCreatedAnalyticsEvent> analyticsEventBuilder,
        IAmplitudeAnalyticsService analyticsService,
        ILogger logger)
    {
        this.analyticsEventBuilder = analyticsEventBuilder;
        this.analyticsService = analyticsService;
        this.logger = logger;
    }

    public async Task Handle(DeploymentTargetsCreatedEvent deploymentTargetCreatedEvent, CancellationToken cancellationToken)
    {
        try
        {
            // The builder receives the whole batch, so one message with several machine IDs goes
            // through one build and one post call.
            var analyticsEvent = await analyticsEventBuilder.Build(deploymentTargetCreatedEvent, cancellationToken);
            await analyticsService.PostBackendEvents(analyticsEvent, cancellationToken);
        }
        catch (Exception ex)
        {
            // Only failures inside the batched overload are caught here. The single-event overload
            // relies on this catch after it delegates.
            logger.Warning(ex, "Failed to send telemetry event");
        }
    }

    /// <summary>
    /// Marking the method obsolete keeps the obsolete-usage warning on it consistent with the
    /// obsolete event type it accepts.
    /// </summary>
    [Obsolete("this method only exists to handle old events from an upgrading system")]
    public Task Handle(DeploymentTargetCreatedEvent deploymentTargetCreatedEvent, CancellationToken cancellationToken)
    {
        // For example, a single event for machine M becomes a batch with machine IDs [M] and the
        // same PerformedBy, then goes through the batched overload.
        return Handle(new DeploymentTargetsCreatedEvent([deploymentTargetCreatedEvent.MachineId], deploymentTargetCreatedEvent.PerformedBy), cancellationToken);
    }
}
