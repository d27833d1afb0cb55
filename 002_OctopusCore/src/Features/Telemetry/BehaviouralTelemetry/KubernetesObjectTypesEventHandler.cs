/*
 * Turns runbook-run and deployment action events into Kubernetes object-type analytics events and
 * posts them to the Amplitude service. It filters on the same eight-type set as the manifests
 * handler, so an action that passes the filter here passes it there as well. Each overload builds
 * the payload with the builder matching its source event type, then posts it. Failures anywhere in
 * that sequence are logged as warnings and not rethrown.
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
public class KubernetesObjectTypesEventHandler :
    IEventuallyHandleEvent<RunbookRunActionEvent>,
    IEventuallyHandleEvent<DeploymentActionEvent>
{
    /// <summary>
    /// These builders produce KubernetesObjectTypeAnalyticsEvent, while the manifests handler's
    /// builders take the same source events and produce a different analytics event.
    /// </summary>
    readonly IBuildAnalyticsEvents<RunbookRunActionEvent, KubernetesObjectTypeAnalyticsEvent> analyticsEventBuilderForRunbookRunObjectType;
    readonly IBuildAnalyticsEvents<DeploymentActionEvent, KubernetesObjectTypeAnalyticsEvent> analyticsEventBuilderForDeploymentObjectType;
    readonly IAmplitudeAnalyticsService analyticsService;
    readonly ILogger logger;

    public KubernetesObjectTypesEventHandler(IBuildAnalyticsEvents<RunbookRunActionEvent, KubernetesObjectTypeAnalyticsEvent> analyticsEventBuilderForRunbookRunObjectType,
        IBuildAnalyticsEvents<DeploymentActionEvent, KubernetesObjectTypeAnalyticsEvent> analyticsEventBuilderForDeploymentObjectType,
        IAmplitudeAnalyticsService analyticsService,
        ILogger logger)
    {
        this.analyticsEventBuilderForRunbookRunObjectType = analyticsEventBuilderForRunbookRunObjectType;
        this.analyticsEventBuilderForDeploymentObjectType = analyticsEventBuilderForDeploymentObjectType;
        this.analyticsService = analyticsService;
        this.logger = logger;
    }

    /// <summary>
    /// The parameter is named deploymentEvent but carries a runbook-run action. It goes only to the
    /// runbook-run builder.
    /// </summary>
    public async Task Handle(RunbookRunActionEvent deploymentEvent, CancellationToken cancellationToken)
    {
        try
        {
            // Actions outside SupportingObjectStatusCheck.Types, such as
            // Octopus.KubernetesRunScript, return before any builder is called.
            if (!KubernetesActions.SupportingObjectStatusCheck.Types.Contains(deploymentEvent.ActionType))
            {
                return;
            }

            var analyticsEvent = await analyticsEventBuilderForRunbookRunObjectType.Build(deploymentEvent, cancellationToken);
            await analyticsService.PostBackendEvents(analyticsEvent, cancellationToken);
        }
        catch (Exception ex)
        {
            // A build or post failure ends up here. The warning is logged and the method completes
            // without throwing.
            logger.Warning(ex, "Failed to send telemetry event");
        }
    }    
    
    public async Task Handle(DeploymentActionEvent deploymentEvent, CancellationToken cancellationToken)
    {
        try
        {
            // This uses the same type filter as the runbook-run overload, so both event kinds are
            // reported for exactly the same action types.
            if (!KubernetesActions.SupportingObjectStatusCheck.Types.Contains(deploymentEvent.ActionType))
            {
                return;
            }

            // The deployment-specific builder is used here. Swapping the two builders would not
            // compile, because their generic source types differ.
            var analyticsEvent = await analyticsEventBuilderForDeploymentObjectType.Build(deploymentEvent, cancellationToken);
            await analyticsService.PostBackendEvents(analyticsEvent, cancellationToken);
        }
        catch (Exception ex)
        {
            logger.Warning(ex, "Failed to send telemetry event");
        }
    }
}
