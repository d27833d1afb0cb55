/*
 * Holds the singleton path configuration document: directory names for artifacts, imports,
 * packages, telemetry, task logs and event exports, plus two optional cluster shared directories.
 * Values live in a nested JsonData object, and each public property reads or writes straight
 * through to it. NotMapped keeps those properties out of column mapping; the paired entity type
 * configuration maps JsonData through a JSON converter instead.
 */
using System.ComponentModel.DataAnnotations.Schema;
using Octopus.Core.Configuration;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Configuration;
using Octopus.Data.Model.Equatable;

namespace Octopus.Core.Model.Configuration;

public partial class PathConfiguration : ConfigurationDocument
{
    /// <summary>
    /// Every instance takes the same fixed id from PathConfigurationStore, so all instances address
    /// one shared document.
    /// </summary>
    public PathConfiguration() : base(PathConfigurationStore.SingletonId)
    {
    }

    [GenerateIEquatable]
    [GenerateIDeepCloneable]
    public sealed partial class JsonData
    {
        /// <summary>
        /// The defaults are bare relative names that a freshly constructed document carries until
        /// they are overwritten.
        /// </summary>
        public string ArtifactsDirectory { get; set; } = "Artifacts";
        public string ImportsDirectory { get; set; } = "Imports";
        public string PackagesDirectory { get; set; } = "Packages";
        public string TelemetryDirectory { get; set; } = "Telemetry";
        public string TaskLogDirectory { get; set; } = "TaskLogs";
        public string EventExportsDirectory { get; set; } = "EventExports";
        /// <summary>
        /// Unlike the directories above, the two cluster shared paths have no default and stay null
        /// until set.
        /// </summary>
        public string? ClusterSharedDirectory { get; set; }
        public string? ExecutionsClusterSharedDirectory { get; set; }
    }

    /// <summary>
    /// Created once per instance and never replaced, so every setter mutates this object rather
    /// than swapping it.
    /// </summary>
    JsonData Json { get; } = new();
    [NotMapped]
    public string ArtifactsDirectory { get => Json.ArtifactsDirectory; set => Json.ArtifactsDirectory = value; }

    [NotMapped]
    public string ImportsDirectory { get => Json.ImportsDirectory; set => Json.ImportsDirectory = value; }

    [NotMapped]
    public string PackagesDirectory { get => Json.PackagesDirectory; set => Json.PackagesDirectory = value; }

    [NotMapped]
    public string TelemetryDirectory { get => Json.TelemetryDirectory; set => Json.TelemetryDirectory = value; }

    [NotMapped]
    public string TaskLogDirectory { get => Json.TaskLogDirectory; set => Json.TaskLogDirectory = value; }
    
    [NotMapped]
    public string EventExportsDirectory { get => Json.EventExportsDirectory; set => Json.EventExportsDirectory = value; }
    
    [NotMapped]
    public string? ClusterSharedDirectory { get => Json.ClusterSharedDirectory; set => Json.ClusterSharedDirectory = value; }
    [NotMapped]
    public string? ExecutionsClusterSharedDirectory { get => Json.ExecutionsClusterSharedDirectory; set => Json.ExecutionsClusterSharedDirectory = value; }
}
