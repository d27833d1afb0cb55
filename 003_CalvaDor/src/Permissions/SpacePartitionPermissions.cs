/*
 * Turns a user's scoped user roles into a lookup from each permission to the grants that allow it.
 * Every grant carries four scopes (projects, project groups, environments, tenants), each either
 * unrestricted or limited to given ids. The scoped-role constructor feeds roles through ToGrants,
 * which calls CreateGrantRestrictions for each space permission. That method asks
 * IPermissionScopes which scope kinds the permission supports and drops scope ids of any other
 * kind. The lookup is built eagerly at construction and afterwards is only read, by GetAllGrants,
 * GrantsForPermission and IsInRole.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalvaDor.MessageContracts;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Permissions
{
    public class SpacePartitionPermissions
    {
        /// <summary>
        /// Ids of the roles the user holds, with duplicates merged; used only by IsInRole.
        /// </summary>
        readonly HashSet<string> userRoleIds;
        /// <summary>
        /// A permission can have several grants, one for each scoped role that grants it; an absent
        /// permission has no grants.
        /// </summary>
        readonly ILookup<Permission, RestrictedGrant> grantsByPermission;

        public SpacePartitionPermissions(ILookup<Permission, RestrictedGrant> grantsByPermission, HashSet<string> userRoleIds)
        {
            this.grantsByPermission = grantsByPermission;
            this.userRoleIds = userRoleIds;
        }

        /// <summary>
        /// Builds an instance with no grants and no roles. The element selector never runs because
        /// the source is empty; it only fixes the lookup's types.
        /// </summary>
        public static SpacePartitionPermissions NoAccess()
        {
            var grantsByPermission = Enumerable.Empty<Permission>().ToLookup(p => p, p => CreateUnrestrictedGrant());
            return new SpacePartitionPermissions(grantsByPermission, new HashSet<string>());
        }

        /// <summary>
        /// Role ids are taken from every scoped role, so IsInRole answers true for a role even when
        /// that role grants no permissions.
        /// </summary>
        public SpacePartitionPermissions(ScopedUserRole[] scopedUserRoles,
            Dictionary<string, UserRole> userRoleById,
            Lazy<ILookup<string, string>> projectIdsByProjectGroup,
            Lazy<IDictionary<string, ReferenceCollection>> projectIdsByTenantId,
            IPermissionScopes permissionScopes)
            : this(ToGrants(scopedUserRoles, userRoleById, projectIdsByProjectGroup, projectIdsByTenantId, permissionScopes),
                new HashSet<string>(scopedUserRoles.Select(sur => sur.UserRoleId)))
        {
        }

        public ILookup<Permission, RestrictedGrant> GetAllGrants()
        {
            return grantsByPermission;
        }

        /// <summary>
        /// A permission no role grants gives an empty sequence rather than an exception.
        /// </summary>
        public IEnumerable<RestrictedGrant> GrantsForPermission(Permission permission)
        {
            if (!grantsByPermission.Contains(permission))
                return Enumerable.Empty<RestrictedGrant>();

            return grantsByPermission[permission];
        }

        /// <summary>
        /// Builds one grant for one permission of one scoped user role. Scope ids of a kind the
        /// permission's scope relationships don't allow are ignored, leaving that scope
        /// unrestricted.
        /// </summary>
        static RestrictedGrant CreateGrantRestrictions(
            Permission permission,
            ReferenceCollection projectIds,
            ReferenceCollection environmentIds,
            ReferenceCollection tenantIds,
            ReferenceCollection projectGroupIds,
            Lazy<ILookup<string, string>> projectIdsByProjectGroup,
            Lazy<IDictionary<string, ReferenceCollection>> projectIdsByTenantId,
            IPermissionScopes permissionScopes)
        {
            var scopeRelationships = permissionScopes.GetScopeRelationshipsFor(permission).ToList();

            // ProjectsViaTenants converts to Projects here, so a permission scoped only through
            // tenants still passes the project-scoping check below.
            var scopeTypes = scopeRelationships.Select(ConvertToScopeType).ToList();

            // Merges three sources: explicit project ids, projects of the role's tenants (only
            // when ProjectsViaTenants is a relationship) and projects of the role's project
            // groups. For example, projects {P1} and tenants {T1}, with T1 mapped to {P2, P3} and
            // relationships Projects plus ProjectsViaTenants, give a restricted scope over P1, P2
            // and P3. Without ProjectsViaTenants the tenants add nothing and the scope is P1
            // alone.
            IGrantScope CreateProjectGrantScope()
            {
                var hasTenants = tenantIds != null && tenantIds.Any();
                var hasProjects = projectIds != null && projectIds.Any();
                var hasProjectGroups = projectGroupIds != null && projectGroupIds.Any();

                var hasProjectsViaTenants = hasTenants && scopeRelationships.Contains(PermissionScopeRelationship.ProjectsViaTenants);

                var isProjectScopingAllowed = scopeTypes.Contains(PermissionScopeType.Projects);
                // Project groups narrow the project scope even when ProjectGroups itself isn't an
                // allowed scope type, as long as Projects is.
                var isProjectScoped = hasProjects || hasProjectsViaTenants || hasProjectGroups;

                if (!isProjectScopingAllowed || !isProjectScoped)
                    return new UnrestrictedGrantScope();

                var projectIdsFromIds = hasProjects ? projectIds : new ReferenceCollection();

                // The lazy maps are read only here and below, so they load only when a grant needs
                // them; tenant or group ids missing from the maps add no projects.
                var projectIdsFromTenantId = hasTenants && hasProjectsViaTenants
                    ? tenantIds.Where(tId => projectIdsByTenantId.Value.ContainsKey(tId))
                               .SelectMany(tId => projectIdsByTenantId.Value[tId])
                    : new ReferenceCollection();

                var projectIdsFormProjectGroup = hasProjectGroups
                    ? projectGroupIds.Where(pgId => projectIdsByProjectGroup.Value.Contains(pgId))
                                     .SelectMany(pgId => projectIdsByProjectGroup.Value[pgId])
                    : new ReferenceCollection();

                // If every source is empty after lookup, e.g. only unknown project group ids, the
                // result is a restricted scope over no projects, not an unrestricted one.
                var finalProjectId = projectIdsFromIds.Concat(projectIdsFromTenantId).Concat(projectIdsFormProjectGroup);
                return new RestrictedGrantScope(new ReferenceCollection(finalProjectId));
            }

            IGrantScope CreateProjectGroupGrantScope()
            {
                return CreateGrantScope(PermissionScopeType.ProjectGroups, projectGroupIds);
            }

            IGrantScope CreateEnvironmentGrantScope()
            {
                return CreateGrantScope(PermissionScopeType.Environments, environmentIds);
            }

            IGrantScope CreateTenantGrantScope()
            {
                return CreateGrantScope(PermissionScopeType.Tenants, tenantIds);
            }

            // Unlike the project scope, these scopes take ids only of their own kind; a null or
            // empty id collection means no restriction.
            IGrantScope CreateGrantScope(PermissionScopeType scopeType, ReferenceCollection scopedDocuments)
            {
                var isScopingAllowed = scopeTypes.Contains(scopeType);
                var hasScopedDocuments = scopedDocuments != null && scopedDocuments.Any();

                if (isScopingAllowed && hasScopedDocuments)
                    return new RestrictedGrantScope(scopedDocuments);

                return new UnrestrictedGrantScope();
            }

            IGrantScope projectGrantScope = CreateProjectGrantScope();
            IGrantScope projectGroupGrantScope = CreateProjectGroupGrantScope();
            IGrantScope environmentGrantScope = CreateEnvironmentGrantScope();
            IGrantScope tenantGrantScope = CreateTenantGrantScope();

            var restrictedGrant = new RestrictedGrant(projectGrantScope, projectGroupGrantScope, environmentGrantScope, tenantGrantScope);
            return restrictedGrant;
        }

        /// <summary>
        /// Any relationship not listed throws, and since ToGrants builds its lookup eagerly, the
        /// exception surfaces from the constructor.
        /// </summary>
        static PermissionScopeType ConvertToScopeType(PermissionScopeRelationship scopeRelationship)
        {
            switch (scopeRelationship)
            {
                case PermissionScopeRelationship.Projects:
                    return PermissionScopeType.Projects;
                case PermissionScopeRelationship.ProjectGroups:
                    return PermissionScopeType.ProjectGroups;
                case PermissionScopeRelationship.Tenants:
                    return PermissionScopeType.Tenants;
                case PermissionScopeRelationship.Environments:
                    return PermissionScopeType.Environments;
                case PermissionScopeRelationship.ProjectsViaTenants:
                    return PermissionScopeType.Projects;
                default:
                    throw new ArgumentOutOfRangeException(nameof(scopeRelationship), scopeRelationship, null);
            }
        }

        /// <summary>
        /// Expands each scoped user role into permission–grant pairs and groups them by permission.
        /// A role with no SpaceId contributes only its system permissions, each fully unrestricted.
        /// A role with a SpaceId contributes only its space permissions, scoped from that role's
        /// ids.
        /// </summary>
        static ILookup<Permission, RestrictedGrant> ToGrants(
            IEnumerable<ScopedUserRole> scopedUserRoles,
            IDictionary<string, UserRole> userRoleById,
            Lazy<ILookup<string, string>> projectIdsByProjectGroup,
            Lazy<IDictionary<string, ReferenceCollection>> projectIdsByTenantId,
            IPermissionScopes permissionScopes)
        {
            return scopedUserRoles
                .SelectMany(scopedUserRole =>
                {
                    // Every scoped role's UserRoleId must be in userRoleById, or the dictionary
                    // indexer throws KeyNotFoundException.
                    var userRole = userRoleById[scopedUserRole.UserRoleId];
                    if (scopedUserRole.SpaceId == null)
                    {
                        return userRole.GrantedSystemPermissions.Select(permission => new PermissionRestrictionPair<Permission, RestrictedGrant>(permission,
                            new RestrictedGrant(
                                new UnrestrictedGrantScope(),
                                new UnrestrictedGrantScope(),
                                new UnrestrictedGrantScope(),
                                new UnrestrictedGrantScope())));
                    }

                    return userRole.GrantedSpacePermissions.Select(permission => new PermissionRestrictionPair<Permission, RestrictedGrant>(permission,
                        CreateGrantRestrictions(permission,
                            scopedUserRole.ProjectIds,
                            scopedUserRole.EnvironmentIds,
                            scopedUserRole.TenantIds,
                            scopedUserRole.ProjectGroupIds,
                            projectIdsByProjectGroup,
                            projectIdsByTenantId,
                            permissionScopes)));
                })
                .ToLookup(pr => pr.Permission, pr => pr.Restriction);
        }

        /// <summary>
        /// Compares with the set's own comparer; the set built from scoped roles uses the default
        /// ordinal, case-sensitive string comparison.
        /// </summary>
        public bool IsInRole(string roleId)
        {
            return userRoleIds.Contains(roleId);
        }

        /// <summary>
        /// The argument order follows the RestrictedGrant constructor: project, project group,
        /// environment, then tenant scope.
        /// </summary>
        internal static RestrictedGrant CreateUnrestrictedGrant()
        {
            return new RestrictedGrant(
                new UnrestrictedGrantScope(),
                new UnrestrictedGrantScope(),
                new UnrestrictedGrantScope(),
                new UnrestrictedGrantScope());
        }
    }
}
