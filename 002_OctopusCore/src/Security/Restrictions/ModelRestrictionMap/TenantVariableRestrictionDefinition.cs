/*
 * Configures the restriction for tenant variable documents by registering
 * TenantVariableRestriction as a custom restriction and returning the builder's completed
 * configuration, so the actual checks live in that restriction.
 */
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class TenantVariableRestrictionDefinition : SpaceDocumentRestrictionDefinition<TenantVariable, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<TenantVariable, string> restrictionBuilder)
        {
            return restrictionBuilder.AddCustomRestriction<TenantVariableRestriction>();
        }
    }
}
