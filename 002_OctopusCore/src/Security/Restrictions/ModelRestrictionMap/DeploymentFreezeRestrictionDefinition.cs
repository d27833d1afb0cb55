/*
 * Sets the access rules for system-level deployment freezes by registering two custom restriction
 * classes, chained with And(), instead of conventional permissions.
 */
using Octopus.Core.Model.DeploymentFreezes;
using CalvaDor.MessageContracts.Features.DeploymentFreeze;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class DeploymentFreezeRestrictionDefinition : SystemDocumentRestrictionDefinition<DeploymentFreeze, DeploymentFreezeId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<DeploymentFreeze, DeploymentFreezeId> restrictionBuilder)
        {
            return restrictionBuilder
                .AddCustomRestriction<DeploymentFreezeProjectFreezeRestriction>()
                .And()
                .AddCustomRestriction<DeploymentFreezeTenantProjectEnvironmentScopeRestriction>();
        }
    }
}
