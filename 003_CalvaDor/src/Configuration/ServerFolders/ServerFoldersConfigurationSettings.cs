/*
 * Gathers three storage folder paths, for task logs, artifacts and built-in package repository
 * packages, each from its own configuration store. It reports them as named configuration values
 * and as a ServerFoldersConfigurationResource. Paths are passed on as the stores return them; as
 * the Description says, they may be relative or absolute, and nothing here resolves them. Both
 * views read the stores on every call.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Octopus.Core.Artifacts;
using Octopus.Core.BuiltInFeed;
using Octopus.Core.Packages;
using Octopus.Core.Tasks;
using CalvaDor.Extensibility.Extensions.Infrastructure.Configuration;
using Octopus.Shared.Configuration;

namespace CalvaDor.Configuration.ServerFolders
{
    public class ServerFoldersConfigurationSettings : ConfigurationSettings<ServerFoldersConfigurationResource>
    {
        /// <summary>
        /// One store per folder; the three folder reads below each go to a different one of these.
        /// </summary>
        readonly IArtifactStorageConfigurationStore artifactStorageConfigurationStore;
        readonly IActivityLogConfigurationStore activityLogConfigurationStore;
        readonly IBuiltInRepositoryConfigurationStore builtInRepositoryConfigurationStore;
        readonly IPackageCache packageCache;

        public ServerFoldersConfigurationSettings(IArtifactStorageConfigurationStore artifactStorageConfigurationStore, 
            IActivityLogConfigurationStore activityLogConfigurationStore, 
            IBuiltInRepositoryConfigurationStore builtInRepositoryConfigurationStore,
            IPackageCache packageCache)
        {
            this.artifactStorageConfigurationStore = artifactStorageConfigurationStore;
            this.activityLogConfigurationStore = activityLogConfigurationStore;
            this.builtInRepositoryConfigurationStore = builtInRepositoryConfigurationStore;
            this.packageCache = packageCache;
        }

        public override string Id => "server-folders";

        public override string ConfigurationSetName => "Server Folders";

        public override string Description => "The file storage folder settings. These may be relative to the server's HomeDirectory or may be absolute.";

        /// <summary>
        /// Lazily yields one entry per folder, always in the order logs, artifacts, packages, each
        /// under an Octopus.Folders key.
        /// </summary>
        public override IEnumerable<ConfigurationValue> GetConfigurationValues()
        {
            yield return new ConfigurationValue("Octopus.Folders.LogDirectory", activityLogConfigurationStore.GetLogDirectory(), true, "Task log directory");
            yield return new ConfigurationValue("Octopus.Folders.ArtifactsDirectory", artifactStorageConfigurationStore.GetArtifactsDirectory(), true, "Artifacts directory");
            yield return new ConfigurationValue("Octopus.Folders.PackagesDirectory", builtInRepositoryConfigurationStore.GetPackagesDirectory(), true, "Packages directory");
        }

        /// <summary>
        /// LogsDirectory on the resource holds the same GetLogDirectory value that is reported
        /// above under the key Octopus.Folders.LogDirectory.
        /// </summary>
        public override object GetConfigurationResource()
        {
            return new ServerFoldersConfigurationResource
            {
                LogsDirectory = activityLogConfigurationStore.GetLogDirectory(),
                ArtifactsDirectory = artifactStorageConfigurationStore.GetArtifactsDirectory(),
                PackagesDirectory = builtInRepositoryConfigurationStore.GetPackagesDirectory()
            };
        }
    }
}
