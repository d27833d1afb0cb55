/*
 * Describes the feature usage telemetry service to the telemetry machinery: its display name
 * "Feature Usage", its implementing type, and a ShouldSend check that returns true on every call.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Features.Telemetry.FeatureUsage;

public class FeatureUsageTelemetryServiceDefinition : ITelemetryServiceDefinition
{
    public ValueTask<bool> ShouldSend(CancellationToken cancellationToken)
    {
        // the Feature usage telemetry should always send
        return ValueTask.FromResult(true);
    }

    public Type ServiceType => typeof(FeatureUsageTelemetryService);
    public string Name => "Feature Usage";
}
