/*
 * Scopes deployment history by environment, project and tenant ids. DashboardView fills the first
 * slot and ConfigureServer the other three, where DeploymentRestriction passes ConfigureServer,
 * DeploymentCreate and DeploymentDelete.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class DeploymentHistoryRestriction : DocumentRestrictions<DeploymentHistory>
    {
        public DeploymentHistoryRestriction()
        {
            AddEnvironmentScopeProperty(m => m.EnvironmentId);
            AddProjectScopeProperty(m => m.ProjectId);
            AddTenantScopeProperty(m => m.TenantId);
            AddScopedRestriction(Permission.DashboardView,
                Permission.ConfigureServer,
                Permission.ConfigureServer,
                Permission.ConfigureServer);
        }
    }
}
