/*
 * Lets principals with ConfigureServer read system task logs, while editing, creating and deleting
 * them is reserved for the system. This is the same shape as the admin-view-only base, but it uses
 * a different view permission.
 */
using Octopus.Core.Model.Logging;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class SystemTaskLogsRestrictionDefinition : SystemDocumentRestrictionDefinition<SystemTaskLogs, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<SystemTaskLogs, string> restrictionBuilder)
        {
            return restrictionBuilder.AddConventionalRestriction(conventions =>
            {
                return conventions.View(Permission.ConfigureServer).OnlySystemCanEdit().OnlySystemCanCreate().OnlySystemCanDelete();
            });
        }
    }
}
