/*
 * Describes the server's storage folders as a read-only API resource with a fixed id. Each folder
 * property has a display name, ReadOnly(true) and a description from a constant.
 * ServerFoldersConfigurationSettingsProvider uses the same constants for its configuration values,
 * so the resource and the value list show the same text for each folder.
 */
using IId = Octopus.Data.Model.IId;
using System.ComponentModel;
using CalvaDor.MessageContracts;

namespace CalvaDor.Configuration.ServerFolders
{
    public class ServerFoldersConfigurationResource : IId
    {
        /// <summary>
        /// Id returns this value, and since it has no setter, every instance has the same identity.
        /// </summary>
        public const string SingletonId = "server-folders";

        public const string ClusterSharedDirectoryDescription = "Default parent directory for shared folders including tasks, artifacts, packages and telemetry";
        public const string ExecutionsClusterSharedDirectoryDescription = "Parent directory for transient execution data including DataStreams, SharedPackageCache, and DataBus. This directory must be shared between Octopus servers within a cluster and is used for transient data during the execution of Deployments, Runbooks, and other server tasks. It does not contain long-lived data.";
        public const string LogsDirectoryDescription = "Task log directory";
        public const string ArtifactsDescription = "Artifacts directory";
        public const string ImportsDescription = "Import directory";
        public const string PackagesDirectoryDescription = "Packages directory";
        public const string TelemetryDirectoryDescription = "Telemetry directory";
        public const string EventExportDirectoryDescription = "Audit event export directory";
        public string Id => SingletonId;

        public LinkCollection Links { get; set; }

        /// <summary>
        /// When this resource is built by the provider, a null stored path becomes an empty string,
        /// so this and ExecutionsClusterSharedDirectory are never null.
        /// </summary>
        [DisplayName("Cluster shared directory")]
        [Description(ClusterSharedDirectoryDescription)]
        [ReadOnly(true)]
        public string ClusterSharedDirectory { get; set; }
        
        [DisplayName("Executions cluster shared directory")]
        [Description(ExecutionsClusterSharedDirectoryDescription)]
        [ReadOnly(true)]
        public string ExecutionsClusterSharedDirectory { get; set; }

        /// <summary>
        /// This folder and the ones after it are copied as they are from the resolved server paths,
        /// with no null handling, unlike the two cluster shared directories.
        /// </summary>
        [DisplayName("Log directory")]
        [Description(LogsDirectoryDescription)]
        [ReadOnly(true)]
        public string LogsDirectory { get; set; }

        [DisplayName("Artifacts directory")]
        [Description(ArtifactsDescription)]
        [ReadOnly(true)]
        public string ArtifactsDirectory { get; set; }

        [DisplayName("Imports directory")]
        [Description(ImportsDescription)]
        [ReadOnly(true)]
        public string ImportsDirectory { get; set; }

        [DisplayName("Packages directory")]
        [Description(PackagesDirectoryDescription)]
        [ReadOnly(true)]
        public string PackagesDirectory { get; set; }

        [DisplayName("Telemetry directory")]
        [Description(TelemetryDirectoryDescription)]
        [ReadOnly(true)]
        public string TelemetryDirectory { get; set; }

        [DisplayName("Audit event export directory")]
        [Description(EventExportDirectoryDescription)]
        [ReadOnly(true)]
        public string EventExportDirectory { get; set; }
    }
}
