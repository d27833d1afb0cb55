/*
 * Declares access rules for deployment targets, scoped by their environment and tenant ids. View,
 * create and delete use deployment-target permissions, while editing a target uses
 * SpaceEditMachines instead.
 */
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Resources;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Api.ModelRestrictionMap.DeploymentTargetRestrictions
{
    public class DeploymentTargetRestriction : DocumentRestrictions<DeploymentTarget>
    {
        public DeploymentTargetRestriction()
        {
            AddEnvironmentsScopeProperty(m => m.EnvironmentIds);
            AddTenantsScopeProperty(m => m.TenantIds);

            AddScopedRestriction(
                Permission.DeploymentTargetView,
                Permission.SpaceEditMachines,
                Permission.DeploymentTargetCreate,
                Permission.DeploymentTargetDelete
            );
        }
    }
}
