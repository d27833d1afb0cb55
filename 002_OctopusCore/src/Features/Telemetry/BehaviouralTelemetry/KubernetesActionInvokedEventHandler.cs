/*
 * Reports telemetry for Kubernetes actions using the base handler's build-and-post flow. Both
 * deployment and runbook events are accepted when their action type is in the Kubernetes action
 * type set.
 */
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Serilog;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry;

[Endpoint("MessageBusEndpoint")]
public class KubernetesActionInvokedEventHandler : ActionInvokedEventHandlerBase<KubernetesActionInvokedAnalyticsEvent>
{
    public KubernetesActionInvokedEventHandler(
        IBuildAnalyticsEvents<RunbookRunActionEvent, KubernetesActionInvokedAnalyticsEvent> analyticsEventBuilderForRunbookRunActionInvoked,
        IBuildAnalyticsEvents<DeploymentActionEvent, KubernetesActionInvokedAnalyticsEvent> analyticsEventBuilderForDeploymentActionInvoked,
        IAmplitudeAnalyticsService analyticsService,
        ILogger logger) : base(analyticsEventBuilderForRunbookRunActionInvoked, analyticsEventBuilderForDeploymentActionInvoked, analyticsService, logger)
    {
    }

    /// <summary>
    /// Both overloads test the same set, so a type added to KubernetesActions.Types is reported for
    /// deployments and runbook runs alike.
    /// </summary>
    protected override bool CanHandle(DeploymentActionEvent deploymentEvent) => KubernetesActions.Types.Contains(deploymentEvent.ActionType);
    protected override bool CanHandle(RunbookRunActionEvent runbookRunActionEvent) => KubernetesActions.Types.Contains(runbookRunActionEvent.ActionType);
}
