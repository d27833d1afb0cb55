/*
 * Decides whether a scoped user role would grant wider scope for a permission than the roles that
 * already hold that permission in the same space, and turns lists of escalations into readable
 * text. HasScopeEscalated gets the scope relationships that apply to the permission and loads the
 * roles to compare against. It accepts a relationship if some existing role is unrestricted on it,
 * or if the checked role's items are a subset of the union of the existing roles' items. A single
 * relationship that fails both tests counts as escalation. The extension class sorts and joins
 * permission names and builds a sentence for each of three escalation kinds.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap.AccessRestrictions;

public class ScopeEscalationEvaluator
{
    readonly IPermissionScopes permissionScopes;

    /// <summary>
    /// Supplies, for a space and permission, the scoped user roles that the checked role is
    /// measured against.
    /// </summary>
    readonly UsersUnmodifiedAccess unmodifiedAccessData;

    public ScopeEscalationEvaluator(IPermissionScopes permissionScopes, UsersUnmodifiedAccess unmodifiedAccessData)
    {
        this.permissionScopes = permissionScopes;
        this.unmodifiedAccessData = unmodifiedAccessData;
    }

    /// <summary>
    /// Returns true when at least one scope relationship is not covered. A permission with no scope
    /// relationships makes All true, so the result is false. Example with Environments only:
    /// existing roles cover {A,B}, so a checked role scoped to {A} is not escalated. A checked role
    /// with no environments is escalated unless some existing role also has no environments.
    /// </summary>
    public bool HasScopeEscalated(Permission permission, ScopedUserRole scopedUserRoleBeingChecked)
    {
        var scopes = permissionScopes.GetScopeRelationshipsFor(permission).ToArray();

        // When tenants can grant projects, a Projects scope counts as unrestricted only if the
        // tenant scope is also empty (see IsUnrestricted).
        var hasProjectsViaTenants = scopes.Contains(PermissionScopeRelationship.ProjectsViaTenants);

        // An empty result fails every non-empty scope: nothing is unrestricted and the union is
        // empty.
        var scopedUserRolesToCompare =
            unmodifiedAccessData.ScopedUserRolesWithSpacePermission(scopedUserRoleBeingChecked.SpaceId, permission);

        return
            !scopes.All(
                scopeRelationship =>
                {
                    var haveUnrestrictedAccess = scopedUserRolesToCompare.Any(
                        existingSur => IsUnrestricted(existingSur, hasProjectsViaTenants, scopeRelationship));

                    var haveSubsetOfAccess = IsSubsetOfExistingScopes(
                        scopedUserRoleBeingChecked,
                        scopeRelationship,
                        scopedUserRolesToCompare);

                    return haveUnrestrictedAccess || haveSubsetOfAccess;
                });
    }

    /// <summary>
    /// An empty collection on a dimension means that dimension is not narrowed. Unknown
    /// relationships throw rather than being treated as unrestricted.
    /// </summary>
    public static bool IsUnrestricted(ScopedUserRole scopedUserRole, bool appliesToProjectsViaTenants, PermissionScopeRelationship scopeRelationship)
    {
        switch (scopeRelationship)
        {
            case PermissionScopeRelationship.Projects:
                // A tenant scope also narrows project access when the permission applies to
                // projects via tenants, so all three sets must be empty.
                return appliesToProjectsViaTenants
                    ? scopedUserRole.ProjectGroupsInScope.Count == 0
                      && scopedUserRole.ProjectsInScope.Count == 0
                      && scopedUserRole.TenantsInScope.Count == 0
                    : scopedUserRole.ProjectGroupsInScope.Count == 0
                      && scopedUserRole.ProjectsInScope.Count == 0;
            case PermissionScopeRelationship.ProjectGroups:
                return scopedUserRole.ProjectGroupsInScope.Count == 0;
            case PermissionScopeRelationship.Tenants:
                return scopedUserRole.TenantsInScope.Count == 0;
            case PermissionScopeRelationship.ProjectsViaTenants:
                return !scopedUserRole.ProjectsInScope.Any()
                       && !scopedUserRole.ProjectGroupsInScope.Any()
                       && scopedUserRole.TenantsInScope.Count == 0;
            case PermissionScopeRelationship.Environments:
                return scopedUserRole.DeploymentEnvironmentsInScope.Count == 0;

            default:
                throw new ArgumentOutOfRangeException(nameof(scopeRelationship), scopeRelationship, null);
        }
    }

    /// <summary>
    /// Compares against the union of all existing roles (SelectMany), so the checked items may be
    /// spread over several existing roles.
    /// </summary>
    private static bool IsSubsetOfExistingScopes(ScopedUserRole scopedUserRole, PermissionScopeRelationship scopeRelationship, ScopedUserRole[] existingScopedUserRoles)
    {
        switch (scopeRelationship)
        {
            case PermissionScopeRelationship.Projects:
                // Both project groups and projects must pass. Example: a role with projects {P}
                // and no groups makes the flag false, so empty groups pass and only {P} must be in
                // the union. A role with no groups, projects or tenants makes the flag true and
                // fails, because it is unrestricted.
                return AttemptedChangeIsAllowed(scopedUserRole.ProjectGroupsInScope, existingScopedUserRoles.SelectMany(s => s.ProjectGroupsInScope), HasNoOtherDefinedProjectScopes())
                       && AttemptedChangeIsAllowed(scopedUserRole.ProjectsInScope, existingScopedUserRoles.SelectMany(s => s.ProjectsInScope), HasNoOtherDefinedProjectScopes());
            case PermissionScopeRelationship.ProjectGroups:
                return AttemptedChangeIsAllowed(scopedUserRole.ProjectGroupsInScope, existingScopedUserRoles.SelectMany(s => s.ProjectGroupsInScope), emptyCollectionMeansUnrestricted: true);
            case PermissionScopeRelationship.Tenants:
                return AttemptedChangeIsAllowed(scopedUserRole.TenantsInScope, existingScopedUserRoles.SelectMany(s => s.TenantsInScope), emptyCollectionMeansUnrestricted: true);
            case PermissionScopeRelationship.ProjectsViaTenants:
                return AttemptedChangeIsAllowed(scopedUserRole.TenantsInScope, existingScopedUserRoles.SelectMany(s => s.TenantsInScope), HasNoOtherDefinedProjectScopes());
            case PermissionScopeRelationship.Environments:
                return AttemptedChangeIsAllowed(scopedUserRole.DeploymentEnvironmentsInScope, existingScopedUserRoles.SelectMany(s => s.DeploymentEnvironmentsInScope), emptyCollectionMeansUnrestricted: true);
            default:
                throw new ArgumentOutOfRangeException(nameof(scopeRelationship), scopeRelationship, null);
        }

        // True only when the checked role has no project group, project or tenant scope, meaning
        // it reaches every project.
        bool HasNoOtherDefinedProjectScopes()
        {
            return scopedUserRole.ProjectGroupsInScope.Count == 0
                   && scopedUserRole.ProjectsInScope.Count == 0
                   && scopedUserRole.TenantsInScope.Count == 0;
        }
    }

    /// <summary>
    /// An empty newlyChanged is treated as "everything" when emptyCollectionMeansUnrestricted is
    /// true and is then rejected. Otherwise it is a plain subset test. Examples: {A} against [A,B]
    /// is allowed; {} with the flag true is rejected; {} with the flag false is allowed.
    /// </summary>
    static bool AttemptedChangeIsAllowed<T>(IReadOnlySet<T> newlyChanged, IEnumerable<T> existingUnionSetOfData, bool emptyCollectionMeansUnrestricted = true)
        where T : IChildOfScopedUserRole
    {
        var noChangeToExistingData = newlyChanged.Count == 0;

        return (!emptyCollectionMeansUnrestricted || !noChangeToExistingData)
               && newlyChanged.IsSubsetOf(existingUnionSetOfData);
    }
}

public static class ScopeEscalationEvaluatorExtensionMethods
{
    /// <summary>
    /// The sorted set removes duplicate permission names and fixes their order before EnglishAnd
    /// joins them.
    /// </summary>
    public static string ExtractPermissionsToEnglishAnd(this IEnumerable<PermissionEscalation> permissions)
    {
        var permissionsToEnglish = permissions.Select(p => p.Permission.ToString()).ToImmutableSortedSet();
        return permissionsToEnglish.EnglishAnd();
    }

    /// <summary>
    /// An escalation flagged for more than one kind is listed under each matching kind. Kinds with
    /// no entries give null and are dropped before joining.
    /// </summary>
    public static string EscalationSummary(this PermissionEscalation[] permissionsWithEscalation)
    {
        var permissionsWithEscalatedScopes = permissionsWithEscalation.Where(e => e.IsScopeExpansion).ToArray();
        var permissionsWithEscalatedSpacePermissions = permissionsWithEscalation.Where(e => e.IsAdditionalSpacePermission).ToArray();
        var permissionsWithEscalatedSystemPermissions = permissionsWithEscalation.Where(e => e.IsAdditionalSystemPermission).ToArray();

        var scopeEscalationSummary = permissionsWithEscalatedScopes.Any()
            ? $"increase the scopes (Project/ProjectGroup/Environment/Tenant) for the following permissions: ({permissionsWithEscalatedScopes.ExtractPermissionsToEnglishAnd()})"
            : null;

        var spacePermissionEscalationSummary = permissionsWithEscalatedSpacePermissions.Any()
            ? $"add additional space permissions: ({permissionsWithEscalatedSpacePermissions.ExtractPermissionsToEnglishAnd()})"
            : null;

        var systemPermissionEscalationSummary = permissionsWithEscalatedSystemPermissions.Any()
            ? $"add additional system permissions: ({permissionsWithEscalatedSystemPermissions.ExtractPermissionsToEnglishAnd()})"
            : null;

        var summaries = new[] { scopeEscalationSummary, spacePermissionEscalationSummary, systemPermissionEscalationSummary }.Where(x => x != null).ToArray();

        return summaries.EnglishAnd().Trim();
    }
}
