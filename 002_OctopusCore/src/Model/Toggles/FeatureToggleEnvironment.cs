/*
 * Holds the settings of one feature toggle in one deployment environment: the enabled flag, toggle
 * strategy, tenant targeting, rollout percentage, minimum version, and sets of included and
 * excluded tenants, tenant tags and segments. The public constructors start an entry enabled and
 * targeting all tenants. The For and Excluding methods replace a whole set with fresh child rows
 * that copy this entry's toggle and environment ids. AllValuesComparer compares two entries by
 * value, with each set compared by content rather than by reference.
 */
using System.Collections.Generic;
using System.Linq;
using CalvaDor.MessageContracts.Features.FeatureToggles;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Toggles.Rules.WhenAFeatureIsCreatedOrModified;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.TagSets;
using Octopus.Versioning.Octopus;

namespace Octopus.Core.Model.Toggles;

[System.ComponentModel.DataAnnotations.Schema.Table("FeatureToggleEnvironment")]
public class FeatureToggleEnvironment
{
    /// <summary>
    /// Used by EF when it loads an entry; the two public constructors take as many parameters
    /// each, so EF could not choose between them.
    /// </summary>
    private FeatureToggleEnvironment()
    {
    }

    /// <summary>
    /// Lets the caller choose the toggle strategy directly; Created keeps its default unless the
    /// other constructor sets it. The id pair given here is copied into every tenant, tag and
    /// segment row that the For and Excluding methods create later.
    /// </summary>
    public FeatureToggleEnvironment(FeatureToggleId featureToggleId, DeploymentEnvironmentId deploymentEnvironmentId, ToggleStrategy toggleStrategy)
    {
        FeatureToggleId = featureToggleId;
        DeploymentEnvironmentId = deploymentEnvironmentId;
        ToggleStrategy = toggleStrategy;
        TenantTargetingStrategy = TenantTargetingStrategy.AllTenants;
        IsEnabled = true;

        Tenants = new HashSet<FeatureToggleTenant>();
        ExcludedTenants = new HashSet<FeatureToggleTenant>();
        Segments = new HashSet<FeatureToggleSegment>();
    }

    /// <summary>
    /// An entry that keeps the date it was first added to the toggle; it starts enabled and
    /// targeting all tenants, with empty tenant, tag and segment sets.
    /// </summary>
    public FeatureToggleEnvironment(FeatureToggleId featureToggleId, DeploymentEnvironmentId deploymentEnvironmentId, DateTimeOffset created)
        : this(featureToggleId, deploymentEnvironmentId, ToggleStrategy.EntireEnvironment)
    {
        Created = created;
    }

    /// <summary>
    /// Two entries are equal when every setting is the same, tenants, tags and segments included.
    /// </summary>
    public static IEqualityComparer<FeatureToggleEnvironment> AllValuesComparer { get; } = new AllValuesEqualityComparer();

    public FeatureToggleId FeatureToggleId { get; private set; } = null!;
    public DeploymentEnvironmentId DeploymentEnvironmentId { get; private set; } = null!;
    public bool IsEnabled { get; private set; }
    public ToggleStrategy ToggleStrategy { get; private set; }
    public TenantTargetingStrategy TenantTargetingStrategy { get; private set; }
    public int? RolloutPercentage { get; private set; }
    /// <summary>
    /// The sets are exposed read-only, and each setter method swaps in a new HashSet rather than
    /// editing the current one, so a reference taken earlier keeps the old contents.
    /// </summary>
    public IReadOnlySet<FeatureToggleTenant> Tenants { get; private set; } = null!;
    public IReadOnlySet<FeatureToggleTenant> ExcludedTenants { get; private set; } = null!;
    public IReadOnlySet<FeatureToggleSegment> Segments { get; private set; } = null!;
    public string? MinimumVersion { get; protected set; }
    public DateTimeOffset Created { get; private set; }
    /// <summary>
    /// The tag sets have initializers, so unlike the tenant and segment sets they are non-null even
    /// when the parameterless constructor is used.
    /// </summary>
    public IReadOnlySet<FeatureToggleTenantTag> TenantTags { get; private set; } = new HashSet<FeatureToggleTenantTag>();
    public IReadOnlySet<FeatureToggleTenantTag> ExcludedTenantTags { get; private set; } = new HashSet<FeatureToggleTenantTag>();

    public void Enable()
    {
        IsEnabled = true;
    }

    public void Disable()
    {
        IsEnabled = false;
    }

    /// <summary>
    /// Also switches targeting to SpecificTenants and leaves ToggleStrategy unchanged; an empty
    /// list still selects specific tenants, with none listed.
    /// </summary>
    public void ForTenants(IEnumerable<TenantId> tenantIds)
    {
        TenantTargetingStrategy = TenantTargetingStrategy.SpecificTenants;
        Tenants = new HashSet<FeatureToggleTenant>(tenantIds.Select(id => new FeatureToggleTenant(FeatureToggleId, DeploymentEnvironmentId, id)));
    }

    /// <summary>
    /// Leaves the tenant targeting strategy untouched, unlike ForTenants.
    /// </summary>
    public void ForSegments(IEnumerable<KeyValuePair<string, string>> segments)
    {
        Segments = new HashSet<FeatureToggleSegment>(segments.Select(segment => new FeatureToggleSegment(FeatureToggleId, DeploymentEnvironmentId, segment.Key, segment.Value)));
    }

    /// <summary>
    /// Replaces the exclusion set without changing the targeting strategy.
    /// </summary>
    public void ExcludingTenants(IEnumerable<TenantId> tenantIds)
    {
        ExcludedTenants = new HashSet<FeatureToggleTenant>(tenantIds.Select(id => new FeatureToggleTenant(FeatureToggleId, DeploymentEnvironmentId, id)));
    }

    // Like the tenant sets, each call replaces the whole tag set.
    public void ForTenantTags(IEnumerable<TagCanonicalId> tagCanonicalIds)
    {
        TenantTags = new HashSet<FeatureToggleTenantTag>(tagCanonicalIds.Select(id => new FeatureToggleTenantTag(FeatureToggleId, DeploymentEnvironmentId, id)));
    }

    public void ExcludingTenantTags(IEnumerable<TagCanonicalId> tagCanonicalIds)
    {
        ExcludedTenantTags = new HashSet<FeatureToggleTenantTag>(tagCanonicalIds.Select(id => new FeatureToggleTenantTag(FeatureToggleId, DeploymentEnvironmentId, id)));
    }

    /// <summary>
    /// Clamps the value into 0..100 before storing it, so 150 is stored as 100 and -5 as 0, and
    /// switches targeting to SpecificTenants.
    /// </summary>
    public void WithRolloutPercentage(int percentage)
    {
        if (percentage < 0)
            percentage = 0;

        if (percentage > 100)
            percentage = 100;

        TenantTargetingStrategy = TenantTargetingStrategy.SpecificTenants;
        RolloutPercentage = percentage;
    }

    /// <summary>
    /// Null, empty or whitespace input clears the minimum. Any other value must parse as an
    /// OctopusVersion, or a DomainException is thrown. The text is stored exactly as passed, not in
    /// its parsed form.
    /// </summary>
    public void WithMinimumVersion(string? minimumVersion)
    {
        if (string.IsNullOrWhiteSpace(minimumVersion))
        {
            MinimumVersion = null;
            return;
        }

        var parser = new OctopusVersionParser();
        OctopusVersion version;
        if (!parser.TryParse(minimumVersion, out version))
        {
            throw new DomainException($"The minimum version provided '{minimumVersion}' is not a valid semantic version");
        }

        MinimumVersion = minimumVersion;
    }

    sealed class AllValuesEqualityComparer : IEqualityComparer<FeatureToggleEnvironment>
    {
        public bool Equals(FeatureToggleEnvironment? x, FeatureToggleEnvironment? y)
        {
            if (ReferenceEquals(x, y)) return true;
            if (x is null || y is null) return false;

            // Compares child sets by content only (tenant id, tag canonical id, or segment
            // key/value pair), ignoring order and the rows' own parent ids; Created is not
            // compared.
            return Equals(x.FeatureToggleId, y.FeatureToggleId)
                   && Equals(x.DeploymentEnvironmentId, y.DeploymentEnvironmentId)
                   && x.IsEnabled == y.IsEnabled
                   && x.ToggleStrategy == y.ToggleStrategy
                   && x.TenantTargetingStrategy == y.TenantTargetingStrategy
                   && x.RolloutPercentage == y.RolloutPercentage
                   && x.MinimumVersion == y.MinimumVersion
                   && x.Tenants.Select(t => t.TenantId).ToHashSet().SetEquals(y.Tenants.Select(t => t.TenantId))
                   && x.ExcludedTenants.Select(t => t.TenantId).ToHashSet().SetEquals(y.ExcludedTenants.Select(t => t.TenantId))
                   && x.TenantTags.Select(t => t.TagCanonicalId).ToHashSet().SetEquals(y.TenantTags.Select(t => t.TagCanonicalId))
                   && x.ExcludedTenantTags.Select(t => t.TagCanonicalId).ToHashSet().SetEquals(y.ExcludedTenantTags.Select(t => t.TagCanonicalId))
                   && x.Segments.Select(s => (s.Key, s.Value)).ToHashSet().SetEquals(y.Segments.Select(s => (s.Key, s.Value)));
        }

        /// <summary>
        /// Hashes only fields that Equals also compares, so entries it calls equal always hash
        /// alike.
        /// </summary>
        public int GetHashCode(FeatureToggleEnvironment obj) => HashCode.Combine(obj.FeatureToggleId, obj.DeploymentEnvironmentId, obj.IsEnabled);
    }
}
