/*
 * Plain data class for one toggle in one environment: the constructor takes every value, and all
 * properties stay publicly settable afterwards. The arrays are kept as given, not copied, so
 * changes by the caller show through.
 */
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Tenants;

namespace CalvaDor.MessageContracts.Features.FeatureToggles;

/// <summary>
/// How a feature toggle is rolled out in one deployment environment: on or off, the share of
/// traffic, the minimum version, and the tenants, tenant tags and segments it targets or excludes.
/// </summary>
public class FeatureToggleEnvironmentResource
{
    /// <summary>
    /// There is no parameterless constructor, so every value must be supplied; the non-nullable
    /// arrays should be passed empty rather than null.
    /// </summary>
    public FeatureToggleEnvironmentResource(FeatureToggleId featureToggleId,
                                            DeploymentEnvironmentId deploymentEnvironmentId,
                                            bool isEnabled,
                                            int? rolloutPercentage,
                                            string? minimumVersion,
                                            TenantId[] tenantIds,
                                            TenantId[] excludedTenantIds,
                                            TagCanonicalName[] tenantTags,
                                            TagCanonicalName[] excludedTenantTags,
                                            KeyValuePair<string, string>[] segments)
    {
        FeatureToggleId = featureToggleId;
        DeploymentEnvironmentId = deploymentEnvironmentId;
        IsEnabled = isEnabled;
        // Null means no percentage was given; no range is enforced here, so a value outside 0 to
        // 100 is stored as is.
        RolloutPercentage = rolloutPercentage;
        // Null when no minimum version is given; kept as a string with no parsing here.
        MinimumVersion = minimumVersion;
        TenantIds = tenantIds;
        ExcludedTenantIds = excludedTenantIds;
        TenantTags = tenantTags;
        ExcludedTenantTags = excludedTenantTags;
        Segments = segments;
    }

    public FeatureToggleId FeatureToggleId { get; set; }
    public DeploymentEnvironmentId DeploymentEnvironmentId { get; set; }
    public bool IsEnabled { get; set; }
    public int? RolloutPercentage { get; set; }
    public string? MinimumVersion { get; set; }
    public TenantId[] TenantIds { get; set; }
    public TenantId[] ExcludedTenantIds { get; set; }
    public TagCanonicalName[] TenantTags { get; set; }
    public TagCanonicalName[] ExcludedTenantTags { get; set; }
    /// <summary>
    /// An array of pairs rather than a dictionary, so the same key may appear more than once and
    /// order is kept.
    /// </summary>
    public KeyValuePair<string, string>[] Segments { get; set; }
}
