/*
 * Reports to system telemetry, under the key tentaclesha1allowed, whether ISha1SupportDetector
 * finds Tentacle SHA1 support, awaiting the detector with the caller's cancellation token.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Telemetry.Collectors;
using CalvaDor.Orchestration.ServerTasks.HealthCheck.Providers;

namespace CalvaDor.Orchestration.Targets.Tentacles;

public class IsTentacleSha1UsageAllowedCollector : ISystemTelemetryCollector
{
    private readonly ISha1SupportDetector sha1SupportDetector;

    public IsTentacleSha1UsageAllowedCollector(ISha1SupportDetector sha1SupportDetector)
    {
        this.sha1SupportDetector = sha1SupportDetector;
    }

    public string TelemetryKey => "tentaclesha1allowed";

    public async Task<KeyValuePair<string, object>> Collect(CancellationToken cancellationToken)
    {
        var result = await sha1SupportDetector.IsTentacleSha1Supported(cancellationToken);

        // The boolean result is boxed into the pair's object value, and the key is the same
        // TelemetryKey.
        return new(TelemetryKey, result);
    }
}
