/*
 * Decides whether a principal may view or update an artifact's content. Each check builds an
 * ArtifactScope from the model's project, environment and tenant ids and hands it, with the
 * matching permission, to ArtifactRestrictionEvaluator: viewing uses ArtifactView and updating
 * uses ArtifactEdit. The attributes declare both permissions as scoped by projects, tenants and
 * environments.
 */
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.ArtifactRestrictions
{
    [ApplicableSpacePermissions(Permission.ArtifactView, PermissionScoping.Projects | PermissionScoping.Tenants | PermissionScoping.Environments)]
    [ApplicableSpacePermissions(Permission.ArtifactEdit, PermissionScoping.Projects | PermissionScoping.Tenants | PermissionScoping.Environments)]
    public class RequireSpaceWidePermissionsForAnyNullArtifactContentScopes : SpaceDocumentRestriction<ArtifactContent>
    {
        public override RestrictionResult CanView(ArtifactContent model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            return ArtifactRestrictionEvaluator.IsAuthorizedForArtifactScopeAndPermission(
                new ArtifactScope(model.ProjectId, model.EnvironmentId, model.TenantId),
                principal,
                Permission.ArtifactView);
        }

        public override RestrictionResult CanUpdate(ArtifactContent model, ISpacePartitionPrincipal principal, IOctopusQueryExecutor queryExecutor)
        {
            // Create and delete are not overridden here, so those operations take whatever the
            // base SpaceDocumentRestriction implementation returns.
            return ArtifactRestrictionEvaluator.IsAuthorizedForArtifactScopeAndPermission(
                new ArtifactScope(model.ProjectId, model.EnvironmentId, model.TenantId),
                principal,
                Permission.ArtifactEdit);
        }
    }
}
