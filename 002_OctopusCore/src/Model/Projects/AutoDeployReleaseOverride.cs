using Newtonsoft.Json;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Projects
{
    /// <summary>
    /// Pins the release that auto-deploy puts into an environment (and tenant, when set) instead of
    /// the latest one. Two overrides are equal when environment, tenant and release all match.
    /// </summary>
    public record AutoDeployReleaseOverride
    {
        [JsonConstructor]
        public AutoDeployReleaseOverride(DeploymentEnvironmentId environmentId, string? tenantId, ReleaseId releaseId)
        {
            EnvironmentId = environmentId;
            TenantId = tenantId.ToTenantId();
            ReleaseId = releaseId;
        }

        public DeploymentEnvironmentId EnvironmentId { get; }
        public TenantId? TenantId { get; }
        public ReleaseId ReleaseId { get; }
    }
}
