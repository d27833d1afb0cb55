/*
 * Forwards a machine's disabled-state change to analytics by building backend events from the
 * domain event and posting them to the Amplitude service. The handler can be reached through the
 * mediator's IEventuallyHandleEvent contract or through NServiceBus, and both paths run the same
 * Handle. No exception is caught here, so a failure while building or posting goes back to
 * whichever caller delivered the event.
 */
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Features.Machines.MessageContracts;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.Extensibility.Mediator;
using ILog = Octopus.Diagnostics.ILog;

namespace Octopus.Core.Features.Machines.Rules.WhenMachineIsDisabledIsChanged;

[Endpoint("MessageBusEndpoint")]
public class SendAnalyticsForMachineIsDisabledStateChangedEvent : IEventuallyHandleEvent<MachineIsDisabledChangedEvent>,
    IHandleMessages<MachineIsDisabledChangedEvent>
{
    readonly IBuildAnalyticsEvents<MachineIsDisabledChangedEvent, MachineIsDisabledChangedAnalyticsEvent> analyticsEventBuilder;
    readonly IAmplitudeAnalyticsService analyticsService;

    public SendAnalyticsForMachineIsDisabledStateChangedEvent(IBuildAnalyticsEvents<MachineIsDisabledChangedEvent, MachineIsDisabledChangedAnalyticsEvent> analyticsEventBuilder, 
        IAmplitudeAnalyticsService analyticsService)
    {
        this.analyticsEventBuilder = analyticsEventBuilder;
        this.analyticsService = analyticsService;
    }

    /// <summary>
    /// The built events are posted exactly as the builder returned them, with no filtering.
    /// </summary>
    public async Task Handle(MachineIsDisabledChangedEvent e, CancellationToken cancellationToken)
    {
        var events = await analyticsEventBuilder.Build(e, cancellationToken);
        await analyticsService.PostBackendEvents(events, cancellationToken);
    }

    /// <summary>
    /// The NServiceBus entry point only passes on the message context's cancellation token.
    /// </summary>
    Task NServiceBus.IHandleMessages<MachineIsDisabledChangedEvent>.Handle(MachineIsDisabledChangedEvent message, NServiceBus.IMessageHandlerContext context) => Handle(message, context.CancellationToken);
}
