/*
 * Checks whether a principal may create, update or delete a system-level deployment freeze, and
 * all three operations go through one private check. A freeze with no owner needs the freeze
 * administration permission. A freeze owned by a project is looked up across all space partitions
 * through the injected project store, and it needs project edit permission on that project within
 * the project's space.
 */
using Octopus.Core.Model.DeploymentFreezes;
using CalvaDor.MessageContracts.Features.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Core.RelationalStorage;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

[PermissionSurfaceAreaCheck]
public class DeploymentFreezeProjectFreezeRestriction : SystemDocumentRestriction<DeploymentFreeze>
{
    readonly IDocumentStore<Project, string> projectDocumentStore;

    public DeploymentFreezeProjectFreezeRestriction(
        IDocumentStore<Project, string> projectDocumentStore)
    {
        this.projectDocumentStore = projectDocumentStore;
    }

    RestrictionResult ValidateProjectFreeze(DeploymentFreeze model, ISystemPartitionPrincipal principal)
    {
        // With a null or empty owner id, the system-wide administration permission decides, and
        // the boolean converts implicitly to a result.
        if (string.IsNullOrEmpty(model.OwnerId))
        {
            var isAllowed = principal.HasPermission(Permission.DeploymentFreezeAdminister);
            return isAllowed;
        }

        var projectId = model.OwnerId.ToProjectId();
        // The store lookup uses the raw owner id, while the typed project id feeds the permission
        // check and the veto message.
        var project = projectDocumentStore.ForAllSpacePartitions().Get(model.OwnerId);
        // The principal is switched to the project's space so that the project edit check is
        // judged there.
        var projectPermission = principal.SwitchToSpacePrincipal(project.SpaceId).When
            .Using(Permission.ProjectEdit).ForProject(projectId).GetAuthorizationResult();
        if (!projectPermission.IsAuthorized)
            return RestrictionResult.Veto($"Missing {Permission.ProjectEdit.ToString()} permission on project {projectId}");
        return RestrictionResult.Allow();
    }

    public override RestrictionResult CanCreate(DeploymentFreeze model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
    {
        return ValidateProjectFreeze(model, principal);
    }

    public override RestrictionResult CanUpdate(DeploymentFreeze model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
    {
        return ValidateProjectFreeze(model, principal);
    }

    public override RestrictionResult CanDelete(DeploymentFreeze model, ISystemPartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
    {
        return ValidateProjectFreeze(model, principal);
    }
}
