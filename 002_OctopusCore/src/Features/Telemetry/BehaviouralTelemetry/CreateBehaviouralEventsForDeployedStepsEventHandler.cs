/*
 * Reports telemetry about the steps of a deployment once that deployment completes. The event is
 * filtered to completions, passed to a builder producing step events, and the result is posted to
 * the analytics service. Failures are logged with the deployment id and never surface to the
 * caller.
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
public class CreateBehaviouralEventsForDeployedStepsEventHandler : IEventuallyHandleEvent<DeploymentEvent>
{
    /// <summary>
    /// Builds step-level events from one deployment event; a single deployment can therefore yield
    /// several analytics events.
    /// </summary>
    readonly IBuildAnalyticsEvents<DeploymentEvent, StepDeploymentEvent> analyticsEventBuilder;
    readonly IAmplitudeAnalyticsService analyticsService;
    readonly ILogger logger;

    public CreateBehaviouralEventsForDeployedStepsEventHandler(IBuildAnalyticsEvents<DeploymentEvent, StepDeploymentEvent> analyticsEventBuilder,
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
            // Non-completion events return early, so only completed deployments are reported and
            // builder and poster are never called for the others.
            if (!deploymentEvent.IsDeploymentCompletionEvent())
                return;

            var analyticsEvents =  await analyticsEventBuilder.Build(deploymentEvent, cancellationToken);

            // The builder's full result is posted in one call.
            await analyticsService.PostBackendEvents(analyticsEvents, cancellationToken);
        }
        catch (Exception ex)
        {
            // DeploymentId is a structured log property, so failures can be traced to one
            // deployment.
            logger.Warning(ex, "Failed to publish behavioural telemetry for {DeploymentId}", deploymentEvent.DeploymentId);
        }
    }
}
