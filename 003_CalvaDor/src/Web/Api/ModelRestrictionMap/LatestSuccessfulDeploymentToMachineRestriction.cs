/*
 * Scopes LatestSuccessfulDeploymentToMachine records by their environment, project and tenant ids.
 * DeploymentView goes in the first permission position and the other three are Permission.None.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap
{
    public class LatestSuccessfulDeploymentToMachineRestriction : DocumentRestrictions<LatestSuccessfulDeploymentToMachine>
    {
        public LatestSuccessfulDeploymentToMachineRestriction()
        {
            AddEnvironmentScopeProperty(m => m.EnvironmentId);
            AddProjectScopeProperty(m => m.ProjectId);
            AddTenantScopeProperty(m => m.TenantId);
            AddScopedRestriction(
                Permission.DeploymentView,
                Permission.None,
                Permission.None,
                Permission.None);
        }
    }
}
