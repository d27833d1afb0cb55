/*
 * Reports telemetry for ArgoCD actions, reusing the base handler's build-and-post flow for both
 * deployments and runbook runs. Only events whose action type is one of the ArgoCD action names
 * pass the filter.
 */
using Octopus.Core.Features.Kubernetes.ArgoCD;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Serilog;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry;

[Endpoint("MessageBusEndpoint")]
public class ArgoCDActionInvokedHandler : ActionInvokedEventHandlerBase<ArgoCDActionInvokedAnalyticsEvent>
{
    public ArgoCDActionInvokedHandler(
        IBuildAnalyticsEvents<RunbookRunActionEvent, ArgoCDActionInvokedAnalyticsEvent> analyticsEventBuilderForRunbookRunActionInvoked,
        IBuildAnalyticsEvents<DeploymentActionEvent, ArgoCDActionInvokedAnalyticsEvent> analyticsEventBuilderForDeploymentActionInvoked,
        IAmplitudeAnalyticsService analyticsService,
        ILogger logger) : base(analyticsEventBuilderForRunbookRunActionInvoked, analyticsEventBuilderForDeploymentActionInvoked, analyticsService, logger)
    {
    }

    /// <summary>
    /// Deployment and runbook events share one rule, membership of ActionType in the ArgoCD action
    /// list, so a type added to that list is picked up by both.
    /// </summary>
    protected override bool CanHandle(DeploymentActionEvent deploymentEvent) => ArgoCDActionNames.AllActionTypes.Contains(deploymentEvent.ActionType);
    protected override bool CanHandle(RunbookRunActionEvent runbookRunEvent) => ArgoCDActionNames.AllActionTypes.Contains(runbookRunEvent.ActionType);
}
