/*
 * Reports a deployment-completed analytics event for each deployment that finishes. It checks for
 * completion, builds the events and posts them to the analytics service, in that order.
 * Non-completion events are ignored, and any exception is logged as a warning instead of
 * propagating.
 */
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.ExtensionMethods;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Serilog;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry;

[Endpoint("MessageBusEndpoint")]
public class DeploymentCompletedEventHandler : IEventuallyHandleEvent<DeploymentEvent>
{
    /// <summary>
    /// Shares the DeploymentEvent input with the step handler but builds the deployment-level
    /// completed event type.
    /// </summary>
    readonly IBuildAnalyticsEvents<DeploymentEvent, DeploymentCompletedAnalyticsEvent> analyticsEventBuilder;
    readonly IAmplitudeAnalyticsService analyticsService;
    readonly ILogger logger;

    public DeploymentCompletedEventHandler(IBuildAnalyticsEvents<DeploymentEvent, DeploymentCompletedAnalyticsEvent> analyticsEventBuilder,
                                           IAmplitudeAnalyticsService analyticsService, ILogger logger)
    {
        this.analyticsEventBuilder = analyticsEventBuilder;
        this.analyticsService = analyticsService;
        this.logger = logger;
    }

    public async Task Handle(DeploymentEvent deploymentEvent, CancellationToken cancellationToken)
    {
        try
        {
            // The same completion check as the step handler, so both handlers react to exactly the
            // same deployments.
            if (!deploymentEvent.IsDeploymentCompletionEvent())
                return;

            // Building must finish before posting; a builder failure skips posting and is only
            // logged below.
            var analyticsEvents = await analyticsEventBuilder.Build(deploymentEvent, cancellationToken);

            await analyticsService.PostBackendEvents(analyticsEvents, cancellationToken);
        }
        catch (Exception ex)
        {
            // Unlike the step handler, the deployment id is not logged here.
            logger.Warning(ex, "Failed to send telemetry event");
        }
    }
}
