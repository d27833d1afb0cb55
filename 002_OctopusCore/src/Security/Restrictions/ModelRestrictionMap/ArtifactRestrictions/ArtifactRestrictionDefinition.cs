/*
 * Sets the access rules for artifacts, which are keyed by string. A conventional restriction maps
 * view, edit, create and delete to the Artifact permissions, scoped by the artifact's project,
 * environment and tenant ids. A custom restriction is then chained on for edit and delete. It
 * rebuilds the scope from the same three ids and passes it to ArtifactRestrictionEvaluator, where
 * any null id demands the permission across that whole dimension.
 */
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.ArtifactRestrictions;

public class ArtifactRestrictionDefinition : SpaceDocumentRestrictionDefinition<Artifact, string>
{
    protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<Artifact, string> restrictionBuilder)
    {
        return restrictionBuilder
            .AddConventionalRestriction(
                conventions => conventions.View(Permission.ArtifactView)
                    .Edit(Permission.ArtifactEdit).Create(Permission.ArtifactCreate).Delete(Permission.ArtifactDelete),
                scoping => scoping.Project(p => p.ProjectId)
                    .Environment(m => m.EnvironmentId)
                    .Tenant(m => m.TenantId))
            .And()
            .AddCustomRestriction<RequireSpaceWidePermissionsForAnyNullArtifactScopes>();
    }
}

[ApplicableSpacePermissions(Permission.ArtifactEdit, PermissionScoping.Projects | PermissionScoping.Tenants | PermissionScoping.Environments)]
[ApplicableSpacePermissions(Permission.ArtifactDelete, PermissionScoping.Projects | PermissionScoping.Tenants | PermissionScoping.Environments)]
internal class RequireSpaceWidePermissionsForAnyNullArtifactScopes : SpaceDocumentRestriction<Artifact>
{
    /// <summary>
    /// Example: an artifact with a ProjectId but null EnvironmentId and TenantId needs ArtifactEdit
    /// for that project in all environments and for all tenants.
    /// </summary>
    public override RestrictionResult CanUpdate(Artifact model, ISpacePartitionPrincipal principal, Core.RelationalStorage.IOctopusQueryExecutor queryExecutor)
        => ArtifactRestrictionEvaluator.IsAuthorizedForArtifactScopeAndPermission(new ArtifactScope(model.ProjectId, model.EnvironmentId, model.TenantId), principal, Permission.ArtifactEdit);

    /// <summary>
    /// Same scope building as CanUpdate, but checked against ArtifactDelete.
    /// </summary>
    public override RestrictionResult CanDelete(Artifact model, ISpacePartitionPrincipal principal, Core.RelationalStorage.IOctopusQueryExecutor queryExecutor)
        => ArtifactRestrictionEvaluator.IsAuthorizedForArtifactScopeAndPermission(new ArtifactScope(model.ProjectId, model.EnvironmentId, model.TenantId), principal, Permission.ArtifactDelete);
}
