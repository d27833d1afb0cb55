using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Features.Telemetry.TraceFileExport;

/// <summary>
/// Changes go through UpdateConfiguration so each server applies them in the thread and server safe
/// manner it promises.
/// </summary>
public interface IOpenTelemetryTraceFileExportPipeline
{
    /// <summary>
    /// Update the configuration in a thread and server safe manner.
    /// Configuration items that are specified, but are the same as the current configuration
    /// will be applied. For example if enabled is true and the trace file export is already
    /// enabled, the configuration will be updated.
    /// </summary>
    Task<UpdateConfigurationOutcome> UpdateConfiguration(bool enabled, int maxStorageSizeMegabytes, int retentionDays,
        string outputDirectoryPath, CancellationToken cancellationToken);

    /// <summary>
    /// The cache key for the last known export configuration. This key is used to determine
    /// if the configuration has changed since the last time the configuration was checked.
    /// Since there is one of these objects per server, the cache key should be unique per server.
    /// </summary>
    string? LastKnownConfigurationCacheKey { get; set; }

    /// <summary>
    /// Reports which way the call went: Updated when export stays on with new settings, Enabled or
    /// Disabled when the call switches export state.
    /// </summary>
    public enum UpdateConfigurationOutcome
    {
        Updated,
        Enabled,
        Disabled
    }
}
