/*
 * Holds the archive size limits as one configuration document. Each limit is a nullable byte
 * override kept in JsonData, and it falls back to a default that is read from an environment
 * variable in gigabytes and scaled to bytes. The override methods reject non-positive input and
 * store null when the value matches the default, so only real deviations are persisted.
 */
using System;
using Newtonsoft.Json;
using Octopus.Core.Properties;
using Octopus.Data.Model.Cloning;
using Octopus.Data.Model.Configuration;
using Octopus.Data.Model.Equatable;

namespace Octopus.Core.Configuration;

public partial class ArchiveLimitConfiguration : ConfigurationDocument
{
    public JsonData Json { get; } = new();

    public ArchiveLimitConfiguration()
        : base(ArchiveLimitConfigurationStore.SingletonId)
    {
    }

    /// <summary>
    /// Example: the CalvaDor default of 1024 gigabytes gives 1024 × 1073741824 = 1099511627776
    /// bytes.
    /// </summary>
    public const long BytesPerGigabyte = 1024L * 1024L * 1024L;

    static long DefaultCalvaDorGigabytes => EnvironmentVariables.TryGetOrDefault("OCTOPUS__ArchiveLimits__CalvaDorGigabytes", 1024L);
    static long DefaultDeploymentPackageGigabytes => EnvironmentVariables.TryGetOrDefault("OCTOPUS__ArchiveLimits__DeploymentPackageGigabytes", 1024L * 1024L);

    internal static long DefaultCalvaDorBytes => DefaultCalvaDorGigabytes * BytesPerGigabyte;
    internal static long DefaultDeploymentPackageBytes => DefaultDeploymentPackageGigabytes * BytesPerGigabyte;
    internal static int DefaultCompressionRatio => EnvironmentVariables.TryGetOrDefault("OCTOPUS__ArchiveLimits__CompressionRatio", 5000);

    public long CalvaDorBytes => Json.OverriddenCalvaDorBytes ?? DefaultCalvaDorBytes;

    public long DeploymentPackageBytes => Json.OverriddenDeploymentPackageBytes ?? DefaultDeploymentPackageBytes;

    public void OverrideCalvaDor(long bytes)
    {
        // Zero and negative limits are rejected before anything is stored.
        if (bytes <= 0) throw new ArgumentException("Calvador archive limit must be > 0");

        // A value equal to the current default is stored as null, so the limit keeps following the
        // environment default if that default later changes.
        if (bytes == DefaultCalvaDorBytes)
        {
            Json.OverriddenCalvaDorBytes = null;
            return;
        }

        Json.OverriddenCalvaDorBytes = bytes;
    }

    public void OverrideDeploymentPackage(long bytes)
    {
        if (bytes <= 0) throw new ArgumentException("Deployment package archive limit must be > 0");

        if (bytes == DefaultDeploymentPackageBytes)
        {
            Json.OverriddenDeploymentPackageBytes = null;
            return;
        }

        Json.OverriddenDeploymentPackageBytes = bytes;
    }

    [GenerateIDeepCloneable]
    [GenerateIEquatable]
    public sealed partial class JsonData
    {
        [JsonProperty("overriddenCalvaDorBytes")]
        public long? OverriddenCalvaDorBytes { get; set; }

        [JsonProperty("overriddenDeploymentPackageBytes")]
        public long? OverriddenDeploymentPackageBytes { get; set; }

    }
}
