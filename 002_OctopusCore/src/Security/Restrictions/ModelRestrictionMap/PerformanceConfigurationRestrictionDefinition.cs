/*
 * The system performance configuration document gets its access rules from the builder's
 * SystemConfiguratorsCanModifyOnly preset, not from a conventional mapping of permissions to
 * actions.
 */
using Octopus.Core.Model.Configuration.Performance;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class PerformanceConfigurationRestrictionDefinition : SystemDocumentRestrictionDefinition<PerformanceConfiguration, string>
{
    protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<PerformanceConfiguration, string> restrictionBuilder)
    {
        return restrictionBuilder.SystemConfiguratorsCanModifyOnly();
    }
}
