/*
 * Forwards a change to a project's disabled state to Amplitude analytics. The injected builder
 * turns the domain event into analytics events, and those are then posted as backend events.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Projects.Rules.WhenProjectIsDisabledIsChanged;

[Endpoint("MessageBusEndpoint")]
public class SendAnalyticsForProjectIsDisabledStateChangedEvent(
    IBuildAnalyticsEvents<ProjectIsDisabledChangedEvent, ProjectIsDisabledChangedAnalyticsEvent> analyticsEventBuilder,
    IAmplitudeAnalyticsService analyticsService) : IEventuallyHandleEvent<ProjectIsDisabledChangedEvent>, NServiceBus.IHandleMessages<ProjectIsDisabledChangedEvent>
{
    /// <summary>
    /// Building finishes before posting, both steps share the caller's cancellation token, and no
    /// exception from either is caught here.
    /// </summary>
    public async Task Handle(ProjectIsDisabledChangedEvent e, CancellationToken cancellationToken)
    {
        var events = await analyticsEventBuilder.Build(e, cancellationToken);
        await analyticsService.PostBackendEvents(events, cancellationToken);
    }

    /// <summary>
    /// NServiceBus delivers here, and the call is forwarded to Handle with the context's token.
    /// </summary>
    Task NServiceBus.IHandleMessages<ProjectIsDisabledChangedEvent>.Handle(ProjectIsDisabledChangedEvent message, NServiceBus.IMessageHandlerContext context) => Handle(message, context.CancellationToken);
}
