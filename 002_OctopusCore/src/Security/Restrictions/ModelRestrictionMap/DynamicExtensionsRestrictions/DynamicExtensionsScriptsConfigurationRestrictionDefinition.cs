/*
 * Restricts the system-level DynamicExtensionsScriptsConfiguration document through the builder's
 * SystemAdministratorsOnlyCanModify rule. No conventional or custom restriction is added beside
 * it.
 */
using Octopus.Core.DynamicExtensions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.DynamicExtensionsRestrictions
{
    public class DynamicExtensionsScriptsConfigurationRestrictionDefinition : SystemDocumentRestrictionDefinition<DynamicExtensionsScriptsConfiguration, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<DynamicExtensionsScriptsConfiguration, string> restrictionBuilder)
        {
            return restrictionBuilder.SystemAdministratorsOnlyCanModify();
        }
    }
}
