/*
 * Reports S3 bucket package options usage when a deployment starts. The handler ignores every
 * deployment event type except DeploymentStarted. It passes a start event to the injected builder
 * and posts whatever events the builder returns. Failures are logged as warnings with the
 * deployment ID and not rethrown.
 */
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Serilog;
using Octopus.Core.Util;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry;

[Endpoint("MessageBusEndpoint")]
public class UploadS3BucketPackageOptionsUsageEventHandler :
    IEventuallyHandleEvent<DeploymentEvent>
{
    readonly IBuildAnalyticsEvents<DeploymentEvent, UploadS3BucketPackageOptionsUsageEvent> analyticsEventBuilder;
    readonly IAmplitudeAnalyticsService analyticsService;
    readonly ILogger logger;

    public UploadS3BucketPackageOptionsUsageEventHandler(
        IBuildAnalyticsEvents<DeploymentEvent, UploadS3BucketPackageOptionsUsageEvent> analyticsEventBuilder,
        IAmplitudeAnalyticsService analyticsService,
        ILogger logger)
    {
        this.analyticsEventBuilder = analyticsEventBuilder;
        this.analyticsService = analyticsService;
        this.logger = logger;
    }

    public async Task Handle(DeploymentEvent deploymentEvent, CancellationToken cancellationToken)
    {
        try
        {
            // Only the DeploymentStarted event type continues. Every other deployment event type
            // returns before the builder runs, so each deployment causes at most one post from
            // this handler.
            if (deploymentEvent.EventType != DeploymentEventType.DeploymentStarted)
            {
                return;
            }

            // The builder returns a collection of events, and the whole collection is handed to a
            // single post call.
            var analyticsEvents = await analyticsEventBuilder.Build(deploymentEvent, cancellationToken);
            await analyticsService.PostBackendEvents(analyticsEvents, cancellationToken);
        }
        catch (Exception ex)
        {
            // Unlike the other handlers, this warning includes DeploymentId as a structured log
            // property, so a failure can be traced to the deployment whose usage went unreported.
            logger.Warning(ex, "Failed to publish S3 usage telemetry for {DeploymentId}", deploymentEvent.DeploymentId);
        }
    }
}
