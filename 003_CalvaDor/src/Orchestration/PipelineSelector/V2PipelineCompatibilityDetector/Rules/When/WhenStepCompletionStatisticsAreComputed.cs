/*
 * Sends per-step statistics events to snapshot telemetry in the same way as the compatibility
 * detection handler. The bus entry point passes the context's cancellation token to the public
 * Handle. Handle maps the event, builds a batch with the compatibility-detection batch builder and
 * sends it. Errors from mapping, batching or sending are logged as warnings and not rethrown, so
 * they do not propagate to whichever path delivered the event.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Features.Telemetry.SnapshotTelemetry;
using Octopus.Core.Features.Telemetry.SnapshotTelemetry.ExecutionsV2;
using Octopus.Core.Features.Telemetry.SnapshotTelemetry.ExecutionsV2.MessageContracts;
using Octopus.Core.Infrastructure.ServiceBus;
using CalvaDor.Extensibility.Mediator;
using Serilog;

namespace CalvaDor.Orchestration.PipelineSelector.V2PipelineCompatibilityDetector.Rules.When;

[Endpoint("MessageBusEndpoint")]
public class WhenStepCompletionStatisticsAreComputed : IEventuallyHandleEvent<PerStepStatisticsComputedEvent>, IHandleMessages<PerStepStatisticsComputedEvent>
{
    readonly SnapshotTelemetryService snapshotTelemetryService;
    readonly ILogger log;

    public WhenStepCompletionStatisticsAreComputed(SnapshotTelemetryService snapshotTelemetryService, ILogger logger)
    {
        this.snapshotTelemetryService = snapshotTelemetryService;
        log = logger;
    }

    /// <summary>
    /// The explicit interface implementation keeps the bus-specific signature off the public
    /// surface while sharing one code path.
    /// </summary>
    Task IHandleMessages<PerStepStatisticsComputedEvent>.Handle(PerStepStatisticsComputedEvent message, IMessageHandlerContext context) => Handle(message, context.CancellationToken);

    public async Task Handle(PerStepStatisticsComputedEvent e, CancellationToken cancellationToken)
    {
        // Logged before the try block, so this line runs even when sending fails later.
        log.Information("Processing Step Completion Statistics for {ServerTaskId}", e.ServerTaskName);
        try
        {
            var eventToSend = PerStepStatisticsComputedEventMapper.Map(e);
            var batch = snapshotTelemetryService.BuildCompatibilityDetectionBatch(eventToSend, cancellationToken);
            await snapshotTelemetryService.SendBatch(batch, cancellationToken, snapshotTelemetryService.NonLocationSpecificIpAddress);
        }
        catch (Exception ex)
        {
            log.Warning(ex, "Failed to send telemetry event for PerStepStatisticsComputedEvent");
        }
    }
}
