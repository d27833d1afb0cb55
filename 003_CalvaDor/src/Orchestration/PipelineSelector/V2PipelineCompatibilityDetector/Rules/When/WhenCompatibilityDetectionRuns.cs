/*
 * Forwards each compatibility detection event to snapshot telemetry. The bus-facing explicit
 * interface implementation takes the cancellation token from the message context and delegates to
 * the public Handle. Handle maps the event to its telemetry form, builds a batch and sends it. Any
 * exception during mapping, batching or sending is logged as a warning and swallowed, so a
 * telemetry failure in those steps does not propagate to the caller.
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
public class WhenCompatibilityDetectionRuns : IEventuallyHandleEvent<ProcessExecutionCompatibilityDetectionRanEvent>, IHandleMessages<ProcessExecutionCompatibilityDetectionRanEvent>
{
    readonly SnapshotTelemetryService snapshotTelemetryService;
    readonly ILogger log;

    public WhenCompatibilityDetectionRuns(SnapshotTelemetryService snapshotTelemetryService, ILogger logger)
    {
        this.snapshotTelemetryService = snapshotTelemetryService;
        log = logger;
    }

    /// <summary>
    /// Both handler interfaces lead into the same method, so the bus path and the mediator path
    /// behave identically.
    /// </summary>
    Task IHandleMessages<ProcessExecutionCompatibilityDetectionRanEvent>.Handle(ProcessExecutionCompatibilityDetectionRanEvent message, IMessageHandlerContext context) => Handle(message, context.CancellationToken);

    public async Task Handle(ProcessExecutionCompatibilityDetectionRanEvent e, CancellationToken cancellationToken)
    {
        log.Information("Processing EEPS evaluation event for project {ProjectId}", e.ProjectId);
        try
        {
            var eventToSend = ProcessExecutionCompatibilityDetectionRanEventMapper.Map(e);
            var batch = snapshotTelemetryService.BuildCompatibilityDetectionBatch(eventToSend, cancellationToken);
            await snapshotTelemetryService.SendBatch(batch, cancellationToken, snapshotTelemetryService.NonLocationSpecificIpAddress);
        }
        catch (Exception ex)
        {
            log.Warning(ex, "Failed to send telemetry event for ProcessExecutionCompatibilityDetectionRanEvent");
        }
    }
}
