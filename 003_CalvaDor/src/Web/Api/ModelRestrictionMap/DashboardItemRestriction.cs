/*
 * Scopes dashboard items by environment, project and tenant ids and requires DashboardView in the
 * first slot. It passes None in the three slots where other maps put edit, create and delete
 * permissions.
 */
using Octopus.Core.Model.Dashboards;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class DashboardItemRestriction : DocumentRestrictions<DashboardItem>
    {
        public DashboardItemRestriction()
        {
            AddEnvironmentScopeProperty(m => m.EnvironmentId);
            AddProjectScopeProperty(m => m.ProjectId);
            AddTenantScopeProperty(m => m.TenantId);

            AddScopedRestriction(Permission.DashboardView, None, None, None);
        }
    }
}
