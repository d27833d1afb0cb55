/*
 * Reports telemetry for Helm chart upgrade actions using the base handler's build-and-post flow.
 * Deployment and runbook events are accepted by the same single action type.
 */
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Serilog;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry;

[Endpoint("MessageBusEndpoint")]
public class HelmActionInvokedEventHandler : ActionInvokedEventHandlerBase<HelmActionInvokedAnalyticsEvent>
{
    /// <summary>
    /// Passes the Helm-specific builders unchanged to the base class, which chooses between them by
    /// event type.
    /// </summary>
    public HelmActionInvokedEventHandler(
        IBuildAnalyticsEvents<RunbookRunActionEvent, HelmActionInvokedAnalyticsEvent> analyticsEventBuilderForRunbookRunActionInvoked,
        IBuildAnalyticsEvents<DeploymentActionEvent, HelmActionInvokedAnalyticsEvent> analyticsEventBuilderForDeploymentActionInvoked,
        IAmplitudeAnalyticsService analyticsService,
        ILogger logger) : base(analyticsEventBuilderForRunbookRunActionInvoked, analyticsEventBuilderForDeploymentActionInvoked, analyticsService, logger)
    {
    }

    /// <summary>
    /// String equality is exact and case-sensitive: "Octopus.HelmChartUpgrade" passes, but
    /// "octopus.helmchartupgrade" does not.
    /// </summary>
    protected override bool CanHandle(DeploymentActionEvent deploymentEvent) => deploymentEvent.ActionType == "Octopus.HelmChartUpgrade";
    protected override bool CanHandle(RunbookRunActionEvent runbookRunEvent) => runbookRunEvent.ActionType == "Octopus.HelmChartUpgrade";
}
