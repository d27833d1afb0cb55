/*
 * Limits the system-wide dynamic worker pool configuration, keyed by string, to system
 * administrators through the single SystemAdministratorsOnly builder call.
 */
using Octopus.Core.DynamicWorkerPool;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class DynamicWorkerPoolConfigurationRestrictionDefinition : SystemDocumentRestrictionDefinition<DynamicWorkerPoolConfiguration, string>
{
    protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<DynamicWorkerPoolConfiguration, string> restrictionBuilder)
    {
        return restrictionBuilder.SystemAdministratorsOnly();
    }
}
