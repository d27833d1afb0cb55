/*
 * Scopes deployments by environment, project and tenant ids. It fills the four slots with
 * DashboardView, ConfigureServer, DeploymentCreate and DeploymentDelete, the same positions
 * CertificateRestriction uses for view, edit, create and delete.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class DeploymentRestriction : DocumentRestrictions<Deployment>
    {
        public DeploymentRestriction()
        {
            AddEnvironmentScopeProperty(m => m.EnvironmentId);
            AddProjectScopeProperty(m => m.ProjectId);
            AddTenantScopeProperty(m => m.TenantId);
            AddScopedRestriction(Permission.DashboardView,
                Permission.ConfigureServer,
                Permission.DeploymentCreate,
                Permission.DeploymentDelete);
        }
    }
}
