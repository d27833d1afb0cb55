// Missing project class: written from the feature toggle mapping (FeatureToggleEntityTypeConfiguration) and its readers.
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.FeatureToggles;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Model.Toggles;

/// <summary>
/// Row for one tenant tag under one toggle and environment; used for both included and excluded
/// tenant tags, mapped to separate tables.
/// </summary>
public class FeatureToggleTenantTag
{
    public FeatureToggleTenantTag(FeatureToggleId featureToggleId, DeploymentEnvironmentId deploymentEnvironmentId, TagCanonicalId tagCanonicalId)
    {
        FeatureToggleId = featureToggleId;
        DeploymentEnvironmentId = deploymentEnvironmentId;
        TagCanonicalId = tagCanonicalId;
    }

    public FeatureToggleId FeatureToggleId { get; private set; } = null!;
    public DeploymentEnvironmentId DeploymentEnvironmentId { get; private set; } = null!;
    public TagCanonicalId TagCanonicalId { get; private set; } = null!;
}
