/*
 * Publishes worker-created analytics. It builds WorkerCreatedAnalyticsEvent data from
 * MachineCreatedEventV2 and posts the result to the Amplitude service. Any exception from building
 * or posting is logged as a warning and swallowed, so a telemetry failure never fails the handling
 * of the event. The NServiceBus entry point forwards to the same Handle.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Features.Machines.DeploymentTargets.MessageContracts;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Amplitude;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events;
using Octopus.Core.Features.Telemetry.BehaviouralTelemetry.Events.Builders;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.Extensibility.Mediator;
using Serilog;

namespace Octopus.Core.Features.Machines.Workers.Rules.WhenAWorkerIsCreated;

[Endpoint("MessageBusEndpoint")]
public class AnAnalyticsEventIsPublished : IEventuallyHandleEvent<MachineCreatedEventV2>,
    IHandleMessages<MachineCreatedEventV2>
{
    readonly IBuildAnalyticsEvents<MachineCreatedEventV2, WorkerCreatedAnalyticsEvent> analyticsEventBuilder;
    readonly IAmplitudeAnalyticsService analyticsService;
    readonly ILogger logger;

    public AnAnalyticsEventIsPublished(IBuildAnalyticsEvents<MachineCreatedEventV2, WorkerCreatedAnalyticsEvent> analyticsEventBuilder,
        IAmplitudeAnalyticsService analyticsService, ILogger logger)
    {
        this.analyticsEventBuilder = analyticsEventBuilder;
        this.analyticsService = analyticsService;
        this.logger = logger;
    }

    public async Task Handle(MachineCreatedEventV2 machineCreatedEvent, CancellationToken cancellationToken)
    {
        // The catch takes every exception type, including cancellation, so cancelling mid-send
        // also ends in a warning and a normal return.
        try
        {
            var events = await analyticsEventBuilder.Build(machineCreatedEvent, cancellationToken);

            await analyticsService.PostBackendEvents(events, cancellationToken);
        }
        catch (Exception ex)
        {
            logger.Warning(ex, $"Failed to send telemetry event");
        }
    }

    /// <summary>
    /// Only the message context's cancellation token is passed through.
    /// </summary>
    Task NServiceBus.IHandleMessages<MachineCreatedEventV2>.Handle(MachineCreatedEventV2 message, NServiceBus.IMessageHandlerContext context) => Handle(message, context.CancellationToken);
}
