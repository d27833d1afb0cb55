/*
 * Checks one permission against an artifact's project, environment and tenant. Starting from
 * principal.When.Using(permission), it applies the environment scope first, then the project, then
 * the tenant. Each helper narrows to the given id, or asks for all values when the id is null.
 * CheckIfIsAuthorized then gives Allow, or a Veto that names the permission.
 */
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.ArtifactRestrictions;

public static class ArtifactRestrictionEvaluator
{
    /// <summary>
    /// Example: scope (project set, environment set, tenant null) needs the permission for that
    /// project and environment across all tenants.
    /// </summary>
    public static RestrictionResult IsAuthorizedForArtifactScopeAndPermission(ArtifactScope scope, ISpacePartitionPrincipal principal, Permission permission)
    {
        return ApplyArtifactScope(scope, principal, permission).CheckIfIsAuthorized()
            ? RestrictionResult.Allow()
            : RestrictionResult.Veto(permission);
    }

    /// <summary>
    /// The calls are nested, so environment is applied innermost and tenant outermost.
    /// </summary>
    static PermissionsQueryBuilderWithScope ApplyArtifactScope(ArtifactScope scope, ISpacePartitionPrincipal principal, Permission permission) =>
        ForTenant(
            ForProject(
                ForEnvironment(principal.When.Using(permission), scope.EnvironmentId),
                scope.ProjectId),
            scope.TenantId);

    /// <summary>
    /// A null id widens the requirement to every environment instead of skipping the check.
    /// </summary>
    internal static PermissionsQueryBuilderWithScope ForEnvironment(PermissionsScopeQueryBuilder builder, DeploymentEnvironmentId environmentId) =>
        environmentId is not null ? builder.ForEnvironment(environmentId) : builder.ForAllEnvironments();

    internal static PermissionsQueryBuilderWithScope ForProject(PermissionsScopeQueryBuilder builder, ProjectId projectId) =>
        projectId is not null ? builder.ForProject(projectId) : builder.ForAllProjects();

    internal static PermissionsQueryBuilderWithScope ForTenant(PermissionsScopeQueryBuilder builder, TenantId tenantId) =>
        tenantId is not null ? builder.ForTenant(tenantId) : builder.ForAllTenants();
}
