/*
 * Turns action-invoked events from deployments and runbook runs into analytics events and posts
 * them to the analytics service, leaving each subclass to decide which action types it accepts.
 * Each Handle overload first asks the matching CanHandle, then builds events with the builder for
 * that event type, and only then posts them. Any exception raised while filtering, building or
 * posting is logged as a warning and swallowed, so a telemetry failure does not fail the message
 * being handled.
 */
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Serilog;

namespace Octopus.Core.Features.Telemetry.BehaviouralTelemetry;

[Endpoint("MessageBusEndpoint")]
public abstract class ActionInvokedEventHandlerBase<T> :
    IEventuallyHandleEvent<RunbookRunActionEvent>,
    IEventuallyHandleEvent<DeploymentActionEvent>
    where T : ActionInvokedAnalyticsEvent
{
    /// <summary>
    /// Both builders produce the same analytics event type T, so each subclass chooses the event
    /// shape once for both sources.
    /// </summary>
    readonly IBuildAnalyticsEvents<RunbookRunActionEvent, T> analyticsEventBuilderForRunbookRunActionInvoked;

    readonly IBuildAnalyticsEvents<DeploymentActionEvent, T> analyticsEventBuilderForDeploymentActionInvoked;
    readonly IAmplitudeAnalyticsService analyticsService;
    readonly ILogger logger;

    protected ActionInvokedEventHandlerBase(
        IBuildAnalyticsEvents<RunbookRunActionEvent, T> analyticsEventBuilderForRunbookRunActionInvoked,
        IBuildAnalyticsEvents<DeploymentActionEvent, T> analyticsEventBuilderForDeploymentActionInvoked,
        IAmplitudeAnalyticsService analyticsService,
        ILogger logger)
    {
        this.analyticsEventBuilderForRunbookRunActionInvoked = analyticsEventBuilderForRunbookRunActionInvoked;
        this.analyticsEventBuilderForDeploymentActionInvoked = analyticsEventBuilderForDeploymentActionInvoked;
        this.analyticsService = analyticsService;
        this.logger = logger;
    }

    /// <summary>
    /// Subclasses return true only for action types they report on; events rejected here are
    /// neither built nor posted.
    /// </summary>
    protected abstract bool CanHandle(DeploymentActionEvent deploymentEvent);
    protected abstract bool CanHandle(RunbookRunActionEvent runbookRunEvent);

    public async Task Handle(DeploymentActionEvent deploymentEvent, CancellationToken cancellationToken)
    {
        try
        {
            if (CanHandle(deploymentEvent))
            {
                // Building is awaited before posting, so a failed build skips the post and goes to
                // the warning below.
                var analyticsEvents = await analyticsEventBuilderForDeploymentActionInvoked.Build(deploymentEvent, cancellationToken);
                await analyticsService.PostBackendEvents(analyticsEvents, cancellationToken);
            }
        }
        catch (Exception ex)
        {
            // Swallowing here keeps telemetry best-effort: the exception is recorded, but the
            // handler still completes normally.
            logger.Warning(ex, "Failed to send telemetry event");
        }
    }

    public async Task Handle(RunbookRunActionEvent runbookRunActionEvent, CancellationToken cancellationToken)
    {
        try
        {
            if (CanHandle(runbookRunActionEvent))
            {
                var analyticsEvents = await analyticsEventBuilderForRunbookRunActionInvoked.Build(runbookRunActionEvent, cancellationToken);
                await analyticsService.PostBackendEvents(analyticsEvents, cancellationToken);
            }
        }
        catch (Exception ex)
        {
            logger.Warning(ex, "Failed to send telemetry event");
        }
    }
}
