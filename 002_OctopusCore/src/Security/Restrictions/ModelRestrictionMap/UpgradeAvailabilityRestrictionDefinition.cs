/*
 * Configures the restriction for upgrade-availability documents solely through the builder's
 * SystemAdministratorsOnlyCanModify rule, adding no other conditions.
 */
using Octopus.Core.Model.Installation;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class UpgradeAvailabilityRestrictionDefinition : SystemDocumentRestrictionDefinition<UpgradeAvailability, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<UpgradeAvailability, string> restrictionBuilder)
        {
            return restrictionBuilder.SystemAdministratorsOnlyCanModify();
        }
    }
}
