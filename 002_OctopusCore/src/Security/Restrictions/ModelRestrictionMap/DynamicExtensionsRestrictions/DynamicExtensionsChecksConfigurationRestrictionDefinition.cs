/*
 * Restricts the system-level DynamicExtensionsChecksConfiguration document through the builder's
 * SystemAdministratorsOnlyCanModify rule. No conventional or custom restriction is added beside
 * it.
 */
using Octopus.Core.DynamicExtensions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.DynamicExtensionsRestrictions
{
    public class DynamicExtensionsChecksConfigurationRestrictionDefinition : SystemDocumentRestrictionDefinition<DynamicExtensionsChecksConfiguration, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<DynamicExtensionsChecksConfiguration, string> restrictionBuilder)
        {
            return restrictionBuilder.SystemAdministratorsOnlyCanModify();
        }
    }
}
