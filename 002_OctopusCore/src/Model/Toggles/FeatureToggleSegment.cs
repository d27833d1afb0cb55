/*
 * One key/value segment targeted by a toggle in one environment. It carries the owning toggle and
 * environment ids, which together with Key and Value form its composite key in the Entity
 * Framework mapping.
 */
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.FeatureToggles;

namespace Octopus.Core.Model.Toggles;

[System.ComponentModel.DataAnnotations.Schema.Table("FeatureToggleSegment")]
public class FeatureToggleSegment
{
    public FeatureToggleSegment(FeatureToggleId featureToggleId, DeploymentEnvironmentId deploymentEnvironmentId, string key, string value)
    {
        FeatureToggleId = featureToggleId;
        DeploymentEnvironmentId = deploymentEnvironmentId;
        Key = key;
        Value = value;
    }

    public FeatureToggleId FeatureToggleId { get; private set; } = null!;
    public DeploymentEnvironmentId DeploymentEnvironmentId { get; private set; } = null!;

    /// <summary>
    /// Key and Value are each limited to 200 characters by MaxLength.
    /// </summary>
    [System.ComponentModel.DataAnnotations.MaxLength(200)]
    public string Key { get; private set; } = null!;

    [System.ComponentModel.DataAnnotations.MaxLength(200)]
    public string Value { get; private set; } = null!;
}
