/*
 * Applies the SystemAdministratorsOnlyCanModify rule to the maintenance configuration system
 * document, keyed by string, as the machines configuration definition does.
 */
using Octopus.Core.Model.Maintenance;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class MaintenanceConfigurationRestrictionDefinition : SystemDocumentRestrictionDefinition<MaintenanceConfiguration, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<MaintenanceConfiguration, string> restrictionBuilder)
        {
            return restrictionBuilder
                .SystemAdministratorsOnlyCanModify();
        }
    }
}
