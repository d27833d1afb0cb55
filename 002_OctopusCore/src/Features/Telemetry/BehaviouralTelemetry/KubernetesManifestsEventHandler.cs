/*
 * Turns deployment and runbook-run action events into Kubernetes manifest analytics events and
 * posts them to the Amplitude analytics service. Both Handle overloads take the same path. Each
 * skips any action whose type is not in KubernetesActions.SupportingObjectStatusCheck.Types,
 * builds the payload with the builder injected for its own event type, and then posts it. Any
 * exception from filtering, building or posting is logged as a warning and swallowed, so the
 * handler completes normally even when telemetry fails.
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
public class KubernetesManifestsEventHandler :
    IEventuallyHandleEvent<DeploymentActionEvent>,
    IEventuallyHandleEvent<RunbookRunActionEvent>
{
    /// <summary>
    /// There is one builder per source event type, because the builder interface is generic over
    /// both the incoming event and the analytics event it produces.
    /// </summary>
    readonly IBuildAnalyticsEvents<RunbookRunActionEvent, KubernetesManifestsAnalyticsEvent> builderForRunbookRuns;
    readonly IBuildAnalyticsEvents<DeploymentActionEvent, KubernetesManifestsAnalyticsEvent> builderForDeployments;
    readonly IAmplitudeAnalyticsService analyticsService;
    readonly ILogger logger;

    public KubernetesManifestsEventHandler(IBuildAnalyticsEvents<RunbookRunActionEvent, KubernetesManifestsAnalyticsEvent> builderForRunbookRuns,
        IBuildAnalyticsEvents<DeploymentActionEvent, KubernetesManifestsAnalyticsEvent> builderForDeployments,
        IAmplitudeAnalyticsService analyticsService, ILogger logger)
    {
        this.builderForRunbookRuns = builderForRunbookRuns;
        this.builderForDeployments = builderForDeployments;
        this.analyticsService = analyticsService;
        this.logger = logger;
    }

    public async Task Handle(DeploymentActionEvent deploymentEvent, CancellationToken cancellationToken)
    {
        try
        {
            // Only the nested eight-type set is checked here. For example, an action of type
            // Octopus.KubernetesRunScript is in the outer KubernetesActions.Types but not in this
            // set, so it returns early and nothing is posted.
            if (!KubernetesActions.SupportingObjectStatusCheck.Types.Contains(deploymentEvent.ActionType))
            {
                return;
            }

            // The build has to finish before posting. If Build throws, nothing is sent for this
            // action.
            var analyticsEvent = await builderForDeployments.Build(deploymentEvent, cancellationToken);
            await analyticsService.PostBackendEvents(analyticsEvent, cancellationToken);
        }
        catch (Exception ex)
        {
            // The catch takes every Exception, including cancellation, and logs it instead of
            // rethrowing it, so a failed event is dropped rather than retried by this handler.
            logger.Warning(ex, "Failed to send telemetry event");
        }
    }
    
    /// <summary>
    /// This overload mirrors the deployment overload step for step but uses the runbook-run
    /// builder.
    /// </summary>
    public async Task Handle(RunbookRunActionEvent runbookRunEvent, CancellationToken cancellationToken)
    {
        try
        {
            if (!KubernetesActions.SupportingObjectStatusCheck.Types.Contains(runbookRunEvent.ActionType))
            {
                return;
            }
            
            var analyticsEvent = await builderForRunbookRuns.Build(runbookRunEvent, cancellationToken);
            await analyticsService.PostBackendEvents(analyticsEvent, cancellationToken);
        }
        catch (Exception ex)
        {
            logger.Warning(ex, "Failed to send telemetry event");
        }
    }
}
