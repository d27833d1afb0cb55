/*
 * Restricts deprecation usage records, a system-level document type, so that only the system
 * runner may work with them.
 */
using Octopus.Core.Model.Deprecations;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class DeprecationUsageRestrictionDefinition : SystemDocumentRestrictionDefinition<DeprecationUsage, DeprecationUsageId>
{
    protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<DeprecationUsage, DeprecationUsageId> restrictionBuilder)
    {
        return restrictionBuilder
            .SystemRunnerOnly();
    }
}
