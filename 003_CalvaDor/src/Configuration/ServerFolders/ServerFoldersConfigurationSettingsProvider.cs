/*
 * Exposes the server's folder locations as a configuration set that cannot be changed through the
 * API. The two cluster shared directories come from the stored path configuration, and a null path
 * is turned into an empty string. The task log, artifacts, imports, packages, telemetry and event
 * export folders come from the resolved IOctopusPaths. GetConfigurationValues and GetResource
 * report the same eight folders, with every value marked as needing a restart. ModifyFromResource
 * always throws, so folders cannot be changed here.
 */
using System.ComponentModel.DataAnnotations;
using Octopus.Core.Configuration;
using Octopus.Core.Features.Configuration;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
namespace CalvaDor.Configuration.ServerFolders
{
    public class ServerFoldersConfigurationSettingsProvider : ConfigurationSettingsProvider<ServerFoldersConfigurationResource>
    {
        /// <summary>
        /// This supplies six of the eight folders: task log, artifacts, imports, packages,
        /// telemetry and event export.
        /// </summary>
        readonly IOctopusPaths octopusPaths;
        /// <summary>
        /// This is read only for the two cluster shared directories.
        /// </summary>
        readonly IPathConfigurationStore pathConfigurationStore;

        public ServerFoldersConfigurationSettingsProvider(IOctopusPaths octopusPaths, IPathConfigurationStore pathConfigurationStore)
        {
            this.octopusPaths = octopusPaths;
            this.pathConfigurationStore = pathConfigurationStore;
        }
        
        public override string Id => ServerFoldersConfigurationResource.SingletonId;

        public override string ConfigurationSetName => "Server Folders";
        public override string Description => "The file storage folder settings. These may be relative to the server's HomeDirectory or may be absolute.";

        /// <summary>
        /// LoadPathConfiguration is called once for each shared directory, so the two values come
        /// from separate loads.
        /// </summary>
        public override ValueTask<List<IConfigurationValue>> GetConfigurationValues(CancellationToken _)
        {
            // A shared directory that is not set is reported as empty instead of null. The other
            // six paths are passed through exactly as IOctopusPaths returns them.
            return ValueTask.FromResult(new List<IConfigurationValue>()
            {
                new ConfigurationValue<string>("Octopus.Folders.ClusterSharedDirectory",
                    pathConfigurationStore.LoadPathConfiguration().ClusterSharedDirectory ?? string.Empty, requiresRestart: true, description: ServerFoldersConfigurationResource.ClusterSharedDirectoryDescription),
                new ConfigurationValue<string>("Octopus.Folders.ExecutionsClusterSharedDirectory",
                    pathConfigurationStore.LoadPathConfiguration().ExecutionsClusterSharedDirectory ?? string.Empty, requiresRestart: true, description: ServerFoldersConfigurationResource.ExecutionsClusterSharedDirectoryDescription),

                new ConfigurationValue<string>("Octopus.Folders.LogDirectory", octopusPaths.TaskLogDirectory, requiresRestart: true, description: ServerFoldersConfigurationResource.LogsDirectoryDescription),
                new ConfigurationValue<string>("Octopus.Folders.ArtifactsDirectory", octopusPaths.ArtifactsDirectory, requiresRestart: true, description: ServerFoldersConfigurationResource.ArtifactsDescription),
                new ConfigurationValue<string>("Octopus.Folders.ImportsDirectory", octopusPaths.ImportsDirectory, requiresRestart: true, description: ServerFoldersConfigurationResource.ImportsDescription),
                new ConfigurationValue<string>("Octopus.Folders.PackagesDirectory", octopusPaths.PackagesDirectory, requiresRestart: true, description: ServerFoldersConfigurationResource.PackagesDirectoryDescription),
                new ConfigurationValue<string>("Octopus.Folders.TelemetryDirectory", octopusPaths.TelemetryDirectory, requiresRestart: true, description: ServerFoldersConfigurationResource.TelemetryDirectoryDescription),
                new ConfigurationValue<string>("Octopus.Folders.EventExportDirectory", octopusPaths.EventExportDirectory, requiresRestart: true, description: ServerFoldersConfigurationResource.EventExportDirectoryDescription)
            });
        }

        /// <summary>
        /// A new resource is built on every call, so it shows the paths and stored settings at that
        /// moment. The configuration is loaded twice, the same way as in GetConfigurationValues.
        /// </summary>
        public override object GetResource()
        {
            var resource = new ServerFoldersConfigurationResource
            {
                ClusterSharedDirectory = pathConfigurationStore.LoadPathConfiguration().ClusterSharedDirectory ?? string.Empty,
                ExecutionsClusterSharedDirectory = pathConfigurationStore.LoadPathConfiguration().ExecutionsClusterSharedDirectory ?? string.Empty,
                LogsDirectory = octopusPaths.TaskLogDirectory,
                ArtifactsDirectory = octopusPaths.ArtifactsDirectory,
                ImportsDirectory = octopusPaths.ImportsDirectory,
                PackagesDirectory = octopusPaths.PackagesDirectory,
                TelemetryDirectory = octopusPaths.TelemetryDirectory,
                EventExportDirectory = octopusPaths.EventExportDirectory
            };
            return resource;
        }

        /// <summary>
        /// The method is not async, so the DomainException is thrown directly at the call instead
        /// of being returned in a faulted task.
        /// </summary>
        public override Task ModifyFromResource(object resource, CancellationToken cancellationToken)
        {
            throw new DomainException("Setting the server folder configuration via the API is not supported");
        }
    }
}
