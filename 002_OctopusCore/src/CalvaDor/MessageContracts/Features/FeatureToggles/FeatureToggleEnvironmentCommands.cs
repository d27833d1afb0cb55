using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Tenants;

namespace CalvaDor.MessageContracts.Features.FeatureToggles;

/// <summary>
/// The rollout of a feature toggle in one environment, as a create or modify command gives it:
/// on or off, the share of traffic, the minimum version, and the tenants, tenant tags (by canonical
/// name) and segments it targets or excludes. Lists left out are empty.
/// </summary>
public abstract class FeatureToggleEnvironmentCommandValues
{
    protected FeatureToggleEnvironmentCommandValues()
    {
    }

    protected FeatureToggleEnvironmentCommandValues(DeploymentEnvironmentId deploymentEnvironmentId, bool isEnabled)
    {
        DeploymentEnvironmentId = deploymentEnvironmentId;
        IsEnabled = isEnabled;
    }

    [Required]
    public DeploymentEnvironmentId DeploymentEnvironmentId { get; set; } = default!;

    [Required]
    public bool IsEnabled { get; set; }

    [Optional]
    public int RolloutPercentage { get; set; }

    [Optional]
    public string MinimumVersion { get; set; } = default!;

    [Optional]
    public TenantId[] TenantIds { get; set; } = Array.Empty<TenantId>();

    [Optional]
    public TenantId[] ExcludedTenantIds { get; set; } = Array.Empty<TenantId>();

    [Optional]
    public TagCanonicalName[] TenantTags { get; set; } = Array.Empty<TagCanonicalName>();

    [Optional]
    public TagCanonicalName[] ExcludedTenantTags { get; set; } = Array.Empty<TagCanonicalName>();

    [Optional]
    public KeyValuePair<string, string>[] Segments { get; set; } = Array.Empty<KeyValuePair<string, string>>();
}

/// <summary>
/// The rollout of a new feature toggle in one environment.
/// </summary>
public class CreateFeatureToggleEnvironment : FeatureToggleEnvironmentCommandValues
{
    protected CreateFeatureToggleEnvironment()
    {
    }

    public CreateFeatureToggleEnvironment(DeploymentEnvironmentId deploymentEnvironmentId, bool isEnabled) : base(deploymentEnvironmentId, isEnabled)
    {
    }
}

/// <summary>
/// The rollout of an existing feature toggle in one environment; it replaces what the toggle held
/// for that environment.
/// </summary>
public class ModifyFeatureToggleEnvironment : FeatureToggleEnvironmentCommandValues
{
    protected ModifyFeatureToggleEnvironment()
    {
    }

    public ModifyFeatureToggleEnvironment(DeploymentEnvironmentId deploymentEnvironmentId, bool isEnabled) : base(deploymentEnvironmentId, isEnabled)
    {
    }
}
