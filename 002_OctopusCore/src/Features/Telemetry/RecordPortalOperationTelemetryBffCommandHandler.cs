/*
 * Passes a portal operation telemetry command straight to the performance telemetry service. The
 * source, operation, results-discarded flag, version-control flag and duration go through
 * unchanged, and an empty response comes back.
 */
using Octopus.Core.Features.Telemetry.MessageContracts;
using Octopus.Core.Features.Telemetry.Performance;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.Telemetry;

public class RecordPortalOperationTelemetryBffCommandHandler : IHandleCommand<RecordPortalOperationTelemetryBffCommand, RecordPortalOperationTelemetryBffResponse>
{
    readonly IPerformanceTelemetry performanceTelemetry;

    public RecordPortalOperationTelemetryBffCommandHandler(IPerformanceTelemetry performanceTelemetry)
    {
        this.performanceTelemetry = performanceTelemetry;
    }

    public async Task<RecordPortalOperationTelemetryBffResponse> Handle(RecordPortalOperationTelemetryBffCommand bffCommand, CancellationToken cancellationToken)
    {
        // Recording is synchronous, and this already-completed await only satisfies the async
        // method signature.
        await Task.CompletedTask;
        performanceTelemetry.RecordPortalOperation(bffCommand.Source, bffCommand.Operation, bffCommand.ResultsDiscarded, bffCommand.IsVersionControlled, bffCommand.Duration);
        return new RecordPortalOperationTelemetryBffResponse();
    }
}
