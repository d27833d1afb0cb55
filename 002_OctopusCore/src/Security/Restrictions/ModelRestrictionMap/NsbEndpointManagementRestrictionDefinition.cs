/*
 * Restricts the NsbEndpointManagement system document with one conventional rule: view and edit
 * both need AdministerSystem, while create and delete use the OnlySystemCan rules.
 */
using Octopus.Core.Model.Server;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class NsbEndpointManagementRestrictionDefinition : SystemDocumentRestrictionDefinition<NsbEndpointManagement, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<NsbEndpointManagement, string> restrictionBuilder)
        {
            // The system builder takes no scoping argument here, unlike the space definitions,
            // which pass NotScoped.
            return restrictionBuilder.AddConventionalRestriction(conventions => conventions.View(Permission.AdministerSystem).Edit(Permission.AdministerSystem).OnlySystemCanCreate().OnlySystemCanDelete());
        }
    }
}
