/*
 * A tenant row attached to a toggle's environment entry, used for both included and excluded
 * tenants; the Entity Framework mapping keeps the two kinds in separate tables keyed by toggle,
 * environment and tenant id.
 */
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.FeatureToggles;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Toggles;

public class FeatureToggleTenant
{
    public FeatureToggleTenant(FeatureToggleId featureToggleId, DeploymentEnvironmentId deploymentEnvironmentId, TenantId tenantId)
    {
        FeatureToggleId = featureToggleId;
        DeploymentEnvironmentId = deploymentEnvironmentId;
        TenantId = tenantId;
    }

    public FeatureToggleId FeatureToggleId { get; private set; } = null!;
    public DeploymentEnvironmentId DeploymentEnvironmentId { get; private set; } = null!;
    public TenantId TenantId { get; private set; } = null!;
}
