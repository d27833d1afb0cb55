/*
 * Configures the restriction for upgrade configuration documents solely through the builder's
 * SystemAdministratorsOnlyCanModify rule, adding no other conditions.
 */
using Octopus.Core.Model.Configuration.Upgrade;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class UpgradeConfigurationRestrictionDefinition : SystemDocumentRestrictionDefinition<UpgradeConfiguration, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<UpgradeConfiguration, string> restrictionBuilder)
        {
            return restrictionBuilder.SystemAdministratorsOnlyCanModify();
        }
    }
}
