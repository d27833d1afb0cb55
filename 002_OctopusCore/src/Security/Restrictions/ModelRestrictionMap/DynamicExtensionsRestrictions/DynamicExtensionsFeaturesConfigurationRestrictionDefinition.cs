/*
 * Restricts the system-level DynamicExtensionsFeaturesConfiguration document through the builder's
 * SystemConfiguratorsOnly rule. No other restriction is configured for the type.
 */
using Octopus.Core.DynamicExtensions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.DynamicExtensionsRestrictions
{
    public class DynamicExtensionsFeaturesConfigurationRestrictionDefinition : SystemDocumentRestrictionDefinition<DynamicExtensionsFeaturesConfiguration, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<DynamicExtensionsFeaturesConfiguration, string> restrictionBuilder)
        {
            return restrictionBuilder.SystemConfiguratorsOnly();
        }
    }
}
