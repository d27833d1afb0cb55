/*
 * Applies the SystemAdministratorsOnlyCanModify rule to the machines configuration system
 * document, keyed by string, matching the maintenance configuration and cluster node definitions.
 */
using Octopus.Core.Model.Machines;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class MachinesConfigurationRestrictionDefinition : SystemDocumentRestrictionDefinition<MachinesConfiguration, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<MachinesConfiguration, string> restrictionBuilder)
        {
            return restrictionBuilder
                .SystemAdministratorsOnlyCanModify();
        }
    }
}
