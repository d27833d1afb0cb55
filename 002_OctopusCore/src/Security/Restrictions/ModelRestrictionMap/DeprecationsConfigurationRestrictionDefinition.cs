/*
 * Protects the system-wide deprecations configuration, keyed by string. Changes are limited to
 * system administrators through the single SystemAdministratorsOnlyCanModify call.
 */
using Octopus.Core.Model.Deprecations;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class DeprecationsConfigurationRestrictionDefinition : SystemDocumentRestrictionDefinition<DeprecationsConfiguration, string>
{
    protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<DeprecationsConfiguration, string> restrictionBuilder)
    {
        return restrictionBuilder
            .SystemAdministratorsOnlyCanModify();
    }
}
