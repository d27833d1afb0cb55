/*
 * Defines version three of the feature manifest as plain serialization models. A manifest holds a
 * primary signing key, an optional expiring key and the project id. It also holds the toggles with
 * their per-environment settings and a map of tenant tag groups. Most values are fixed by
 * constructors, while the schema version, groups, tenant lists and segments are init-only.
 * ExpiringSigningKey is settable after construction.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Octopus.Core.Model.Signing;

namespace Octopus.Core.Features.FeatureToggles.Rules.WhenAFeatureManifestIsStale;

/// <summary>
/// Holds a public key's raw bytes together with its key id and algorithm name.
/// </summary>
public record SigningKey(byte[] PublicKey, string KeyId, string Algorithm);

public class OctoToggleFeatureManifestV3(
    SigningKey primarySigningKey,
    string projectId,
    OctoToggleFeatureToggleV3[] featureToggles,
    OctoToggleGroupsV3 groups)
{
    public const string SchemaVersion = "v3";

    /// <summary>
    /// Order 0 is the same as the default order, so this property comes first because it is
    /// declared first among equal-order properties.
    /// </summary>
    [JsonPropertyOrder(0)]
    public string FeatureManifestSchemaVersion { get; init; } = SchemaVersion;
    public SigningKey PrimarySigningKey { get; } = primarySigningKey;
    /// <summary>
    /// Null unless assigned after construction; it is the only manifest property with a public
    /// setter.
    /// </summary>
    public SigningKey? ExpiringSigningKey { get; set; }
    public string ProjectId { get; } = projectId;
    public OctoToggleFeatureToggleV3[] FeatureToggles { get; } = featureToggles;
    public OctoToggleGroupsV3 Groups { get; init; } = groups;
}

public class OctoToggleFeatureToggleV3(string id, string spaceId, string projectId, string name, string slug, bool defaultIsEnabled, OctoToggleFeatureToggleEnvironmentV3[] environments)
{
    public string Id { get; } = id;
    public string SpaceId { get; } = spaceId;
    public string ProjectId { get; } = projectId;
    public string Name { get; } = name;
    public string Slug { get; } = slug;
    public bool DefaultIsEnabled { get; } = defaultIsEnabled;
    public OctoToggleFeatureToggleEnvironmentV3[] Environments { get; } = environments;
}

public class OctoToggleFeatureToggleEnvironmentV3(
    string featureToggleId,
    string deploymentEnvironmentId,
    bool isEnabled,
    int? rolloutPercentage,
    string minimumVersion)
{
    public string FeatureToggleId { get; } = featureToggleId;
    public string DeploymentEnvironmentId { get; } = deploymentEnvironmentId;
    public bool IsEnabled { get; } = isEnabled;
    /// <summary>
    /// Nullable, unlike IsEnabled, so an absent rollout percentage stays distinct from a percentage
    /// of zero.
    /// </summary>
    public int? RolloutPercentage { get; } = rolloutPercentage;
    /// <summary>
    /// The tenant lists and Segments default to empty arrays, so an environment built without them
    /// serializes empty lists rather than null.
    /// </summary>
    public string[] Tenants { get; init; } = [];
    public string[] ExcludedTenants { get; init; } = [];
    public string[] TenantTags { get; init; } = [];
    public string[] ExcludedTenantTags { get; init; } = [];
    public KeyValuePair<string, string>[] Segments { get; init; } = [];
    public string MinimumVersion { get; } = minimumVersion;
}

/// <summary>
/// Same shape as the tenant-id-to-tag-ids map that TenantTagGroupsCreator returns.
/// </summary>
public record OctoToggleGroupsV3(Dictionary<string, string[]> TenantTags);
