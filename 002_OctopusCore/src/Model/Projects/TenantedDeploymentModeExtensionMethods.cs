/*
 * Each check excludes one mode: any value other than Untenanted allows tenanted deployments, and
 * any value other than Tenanted allows untenanted ones.
 */
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Model.Tenants;

namespace Octopus.Core.Model.Projects
{
    public static class TenantedDeploymentModeExtensionMethods
    {
        public static bool CanPerformTenantedDeployments(this TenantedDeploymentMode multiTenancyMode)
        {
            return multiTenancyMode != TenantedDeploymentMode.Untenanted;
        }

        public static bool CanPerformUntenantedDeployments(this TenantedDeploymentMode multiTenancyMode)
        {
            return multiTenancyMode != TenantedDeploymentMode.Tenanted;
        }
    }
}
