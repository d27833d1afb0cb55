/*
 * Resolves the server's working directories for artifacts, imports, packages, telemetry, task
 * logs, event exports, the data bus, data streams and the shared package cache. The data bus, data
 * streams and shared package cache each have a second path under the cluster-shared location for
 * backwards compatibility. A flag reports whether that location is configured, and another member
 * reports whether the configuration can load.
 */
namespace Octopus.Core.Configuration
{
    public interface IOctopusPaths
    {
        string ArtifactsDirectory { get; }
        string ImportsDirectory { get; }
        string PackagesDirectory { get; }
        string TelemetryDirectory { get; }
        string TaskLogDirectory { get; }
        string EventExportDirectory { get; }
        string DataBusDirectory { get; }
        bool IsExecutionsClusterSharedConfigured { get; }
        string DataBusDirectoryUnderClusterSharedForBackwardsCompatibility { get; }
        string DataStreamsDirectory { get; }
        string DataStreamsDirectoryUnderClusterSharedForBackwardsCompatibility { get; }
        string SharedPackageCacheDirectory { get; }
        string SharedPackageCacheDirectoryUnderClusterSharedForBackwardsCompatibility { get; }

        bool CanLoadConfiguration();
    }
}
