/*
 * Makes system info readable only with AdministerSystem, through the admin-view-only base.
 */
using Octopus.Core.Model.Server;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class SystemInfoRestrictionDefinition : SystemDocumentAdminViewOnlyRestrictionDefinition<SystemInfo, string>
    {
    }
}
