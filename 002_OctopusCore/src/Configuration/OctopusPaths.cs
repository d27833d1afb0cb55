/*
 * Resolves the server's working directories to absolute paths. It loads the stored path
 * configuration lazily and resolves each entry against a chain of base directories. Most
 * directories resolve against the cluster-shared directory, or the home directory when none is
 * set. DataBus, DataStreams and the shared package cache prefer the executions cluster-shared
 * directory first. When that directory is set, matching properties report where those folders
 * would sit under the cluster-shared chain, for backwards compatibility.
 */
using System;
using Octopus.Core.Model.Configuration;
using Octopus.Core.Util;
using Octopus.Shared.Configuration;

namespace Octopus.Core.Configuration;

public class OctopusPaths : IOctopusPaths
{
    private readonly IHomeConfiguration homeConfiguration;
    /// <summary>
    /// Deferred so that constructing this class never touches the store, and the configuration is
    /// loaded at most once per instance.
    /// </summary>
    private readonly Lazy<PathConfiguration> pathConfiguration;
    public const string DataBusDirectoryName = "DataBus";

    public OctopusPaths(
        IPathConfigurationStore pathConfigurationStore,
        IHomeConfiguration homeConfiguration)
    {
        this.homeConfiguration = homeConfiguration;
        // With the default Lazy mode a factory exception is cached, so a failed load is rethrown
        // on every later Value access.
        pathConfiguration = new Lazy<PathConfiguration>(pathConfigurationStore.LoadPathConfiguration);
    }

    /// <summary>
    /// Throws on access when no home directory is configured, and is used only as the last
    /// fallback.
    /// </summary>
    string HomeDirectory => homeConfiguration.HomeDirectory ?? throw new InvalidOperationException("Home directory is not configured");

    /// <summary>
    /// The path command stores a shared folder that lies inside the home folder relative to it.
    /// </summary>
    string? AbsolutePathToHomeDirectory(string? path) =>
        path is null || homeConfiguration.HomeDirectory is null ? path : PathConverter.MakeAbsolute(homeConfiguration.HomeDirectory, path);

    /// <summary>
    /// A configured cluster-shared directory, made absolute against home, wins, and home is used
    /// otherwise.
    /// </summary>
    string ClusterSharedOrHomeDirectory => AbsolutePathToHomeDirectory(pathConfiguration.Value.ClusterSharedDirectory) ?? HomeDirectory;

    string AbsolutePathToClusterSharedOrHomeDirectory(string path) =>
        PathConverter.MakeAbsolute(ClusterSharedOrHomeDirectory, path);

    /// <summary>
    /// Adds one more level in front of the cluster-shared chain: executions shared, then cluster
    /// shared, then home.
    /// </summary>
    string ExecutionsClusterSharedOrClusterSharedOrHomeDirectory
        => AbsolutePathToHomeDirectory(pathConfiguration.Value.ExecutionsClusterSharedDirectory) ?? ClusterSharedOrHomeDirectory;

    string AbsolutePathToExecutionsClusterSharedOrClusterSharedOrHomeDirectory(string path) =>
        PathConverter.MakeAbsolute(ExecutionsClusterSharedOrClusterSharedOrHomeDirectory, path);

    /// <summary>
    /// These five directories and EventExportDirectory resolve their stored values against the
    /// cluster-shared or home base.
    /// </summary>
    public string ArtifactsDirectory => AbsolutePathToClusterSharedOrHomeDirectory(pathConfiguration.Value.ArtifactsDirectory);

    public string ImportsDirectory => AbsolutePathToClusterSharedOrHomeDirectory(pathConfiguration.Value.ImportsDirectory);

    public string PackagesDirectory => AbsolutePathToClusterSharedOrHomeDirectory(pathConfiguration.Value.PackagesDirectory);

    public string TelemetryDirectory => AbsolutePathToClusterSharedOrHomeDirectory(pathConfiguration.Value.TelemetryDirectory);

    public string TaskLogDirectory => AbsolutePathToClusterSharedOrHomeDirectory(pathConfiguration.Value.TaskLogDirectory);

    public string EventExportDirectory => AbsolutePathToClusterSharedOrHomeDirectory(pathConfiguration.Value.EventExportsDirectory);

    /// <summary>
    /// The folder name is fixed rather than stored, and the location moves with the executions
    /// chain.
    /// </summary>
    public string DataBusDirectory => AbsolutePathToExecutionsClusterSharedOrClusterSharedOrHomeDirectory(DataBusDirectoryName);

    public bool IsExecutionsClusterSharedConfigured => pathConfiguration.Value.ExecutionsClusterSharedDirectory is not null;

    /// <summary>
    /// Non-null only when the executions directory is set, because only then does DataBusDirectory
    /// differ from the cluster-shared location this returns.
    /// </summary>
    public string? DataBusDirectoryUnderClusterSharedForBackwardsCompatibility =>
        pathConfiguration.Value.ExecutionsClusterSharedDirectory is not null
            ? AbsolutePathToClusterSharedOrHomeDirectory(DataBusDirectoryName)
            : null;

    public string DataStreamsDirectory => AbsolutePathToExecutionsClusterSharedOrClusterSharedOrHomeDirectory("DataStreams");

    public string? DataStreamsDirectoryUnderClusterSharedForBackwardsCompatibility =>
        pathConfiguration.Value.ExecutionsClusterSharedDirectory is not null
            ? AbsolutePathToClusterSharedOrHomeDirectory("DataStreams")
            : null;

    public string SharedPackageCacheDirectory => AbsolutePathToExecutionsClusterSharedOrClusterSharedOrHomeDirectory("SharedPackageCache");

    public string? SharedPackageCacheDirectoryUnderClusterSharedForBackwardsCompatibility =>
        pathConfiguration.Value.ExecutionsClusterSharedDirectory is not null
            ? AbsolutePathToClusterSharedOrHomeDirectory("SharedPackageCache")
            : null;


    /// <summary>
    /// Forces the lazy load and turns any exception into false. Because the failure is cached,
    /// later calls keep returning false for this instance.
    /// </summary>
    public bool CanLoadConfiguration()
    {
        try
        {
            // ReSharper disable once UnusedVariable
            var value = pathConfiguration.Value;
            return true;
        }
        catch
        {
            return false;
        }
    }
}
