/*
 * Builds and answers a user's space-level permission view: each granted permission maps to one or
 * more RestrictedGrant values, each holding optional per-scope grants for projects, project
 * groups, environments and tenants. Create turns each scoped user role into one grant per space
 * permission of its role, and CreateGrantRestrictions decides, per scope type, whether that grant
 * is absent, unrestricted or limited to specific ids. Project grants are widened with projects
 * reached through scoped tenants and project groups, and environment grants with ephemeral child
 * environments, using lazily built lookups that are only evaluated when needed. The finished set
 * serves lookups by permission and by role id and writes a normalised form of its grants into an
 * authorization hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Permissions
{
    public sealed class SpacePartitionPermissionSet : ISpacePartitionPermissionSet
    {
        /// <summary>
        /// Several grants can share one permission key when more than one scoped role grants it;
        /// each grant keeps its own scopes.
        /// </summary>
        readonly ILookup<Permission, RestrictedGrant> grantsByPermission;
        readonly HashSet<string> userRoleIds;

        public SpacePartitionPermissionSet(ILookup<Permission, RestrictedGrant> grantsByPermission, HashSet<string> userRoleIds)
        {
            this.grantsByPermission = grantsByPermission;
            this.userRoleIds = userRoleIds;
        }

        /// <summary>
        /// ILookup has no public constructor, so an empty lookup is built from an empty sequence;
        /// HasAnyPermissions then returns false and every GetRestrictionsFor call yields nothing.
        /// </summary>
        public static SpacePartitionPermissionSet NoAccess()
        {
            var emptyGrants = Enumerable.Empty<(Permission, RestrictedGrant)>()
                                        .ToLookup(p => p.Item1, p => p.Item2);

            return new SpacePartitionPermissionSet(emptyGrants, []);
        }

        /// <summary>
        /// Writes each permission key followed by the scope entries of all its grants merged
        /// together, de-duplicated and sorted case-insensitively, so the order of grants or ids
        /// within a permission does not change the text written.
        /// </summary>
        public void ContributeToAuthorizationHash(StreamWriter writer)
        {
            foreach (var permissionGrouping in grantsByPermission)
            {
                writer.Write(permissionGrouping.Key);
                // Each non-null scope grant is flattened through Apply into either the single
                // entry "*" or the list of its referenced ids; null scopes contribute nothing.
                foreach (var permissionEntry in permissionGrouping
                                                .SelectMany(rg => new IGrantForSpecificScope<object?>?[]
                                                 {
                                                     rg.GrantForProjects,
                                                     rg.GrantForProjectGroups,
                                                     rg.GrantForEnvironments,
                                                     rg.GrantForTenants
                                                 }.SelectMany(g => g == null
                                                                      ? new List<string>()
                                                                      : g.Apply(() => ["*"],
                                                                               rc => rc.ToList())))
                                                .Distinct()
                                                .OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                {
                    writer.Write(permissionEntry);
                }
            }
        }

        public bool HasAnyPermissions()
        {
            return grantsByPermission.Count > 0;
        }

        public IEnumerable<RestrictedGrant> GetRestrictionsFor(Permission permission)
        {
            // A permission with no grant yields an empty sequence rather than null.
            if (grantsByPermission.Contains(permission))
            {
                return grantsByPermission[permission];
            }

            return Enumerable.Empty<RestrictedGrant>();
        }

        public bool IsInRole(string roleId)
        {
            // Matching uses the set's own comparer; sets built by Create use the default string
            // comparer, so role ids are matched case-sensitively.
            return userRoleIds.Contains(roleId);
        }

        // Some callers will provide existing lazy dictionaries that have already been created to improve efficiency
        // But when those can't be reused, we want to avoid creating them when not needed
        public static SpacePartitionPermissionSet Create(ScopedUserRole[] scopedUserRoles,
                                                         IDictionary<UserRoleId, UserRole> userRoleById,
                                                         Lazy<ILookup<ProjectGroupId, ProjectId>> projectIdsByProjectGroup,
                                                         Lazy<IDictionary<TenantId, CalvaDor.MessageContracts.ReferenceCollection<ProjectId>>> projectIdsByTenantId,
                                                         Lazy<ILookup<DeploymentEnvironmentId, DeploymentEnvironmentId>> ephemeralEnvironmentIdsByParentEnvironment,
                                                         IPermissionScopes permissionScopes)
        {
            // Looking up a role id missing from userRoleById makes the dictionary indexer throw.
            // Each role's space permissions each produce one (permission, grant) pair, and the
            // lookup groups them, so a permission granted by two roles ends up with two grants.
            var grants = scopedUserRoles.SelectMany(scopedUserRole =>
                                            userRoleById[scopedUserRole.UserRoleId.ToUserRoleId()]
                                                .GetSpacePermissions()
                                                .Select(permission =>
                                                            (permission,
                                                                CreateGrantRestrictions(permission, scopedUserRole.ProjectsInScope.Select(x => x.ProjectId).ToReferenceCollection(),
                                                                    scopedUserRole.DeploymentEnvironmentsInScope.Select(x => x.DeploymentEnvironmentId)
                                                                                  .ToReferenceCollection(),
                                                                    scopedUserRole.TenantsInScope.Select(x => x.TenantId).ToReferenceCollection(),
                                                                    scopedUserRole.ProjectGroupsInScope.Select(x => x.ProjectGroupId.ToProjectGroupId()).ToReferenceCollection(), projectIdsByProjectGroup,
                                                                    projectIdsByTenantId, ephemeralEnvironmentIdsByParentEnvironment, permissionScopes))))
                                       .ToLookup(pr => pr.permission, pr => pr.Item2);

            // Raw role id strings are kept here, before any conversion, because IsInRole compares
            // against strings.
            var roleIdsLookup = new HashSet<string>(scopedUserRoles.Select(sur => sur.UserRoleId));

            return new SpacePartitionPermissionSet(grants, roleIdsLookup);
        }

        static RestrictedGrant CreateGrantRestrictions(Permission permission, ReferenceCollection<ProjectId>? projectIds, ReferenceCollection<DeploymentEnvironmentId>? environmentIds, ReferenceCollection<TenantId>? tenantIds, ReferenceCollection<ProjectGroupId>? projectGroupIds, Lazy<ILookup<ProjectGroupId, ProjectId>> projectIdsByProjectGroup, Lazy<IDictionary<TenantId, ReferenceCollection<ProjectId>>> projectIdsByTenantId, Lazy<ILookup<DeploymentEnvironmentId, DeploymentEnvironmentId>> ephemeralEnvironmentIdsByParentEnvironment, IPermissionScopes permissionScopes)
        {
            // The scope relationships declared for the permission decide which of the four scope
            // grants exist at all; a permission with no relationships gets a grant whose four
            // scopes are all null.
            var permissionScopeRelationships = permissionScopes.GetScopeRelationshipsFor(permission).ToList();
            var permissionScopeTypes = permissionScopeRelationships.Select(ConvertToScopeType).ToList();

            // Helper for the permissions context of a project.
            // A project matches if:
            //  - It is in scope via a project.
            //  - It is in scope via an "owning" tenant.
            //  - It is in scope via an "owning" project group.
            IGrantForSpecificScope<Octopus.Core.Model.Projects.Project>? GrantForProjects()
            {
                if (!permissionScopeTypes.Contains(PermissionScopeType.Projects))
                {
                    return null;
                }

                var hasTenants = tenantIds != null && tenantIds.Any();
                var hasProjects = projectIds != null && projectIds.Any();
                var hasProjectGroups = projectGroupIds != null && projectGroupIds.Any();

                // Tenants only widen the project grant when the permission declares the
                // ProjectsViaTenants relationship; otherwise scoped tenants are ignored here.
                var isTenantIncludedInScope = hasTenants && permissionScopeRelationships.Contains(PermissionScopeRelationship.ProjectsViaTenants);

                // Unrestricted grants if the user isn't in scope for any project groups, tenants or projects.
                if (!hasProjects && !isTenantIncludedInScope && !hasProjectGroups)
                {
                    // Example: a role scoped only to tenants, for a permission without
                    // ProjectsViaTenants, lands here and gets every project.
                    return new UnrestrictedGrantForSpecificScope<Octopus.Core.Model.Projects.Project>();
                }

                // P: Explicitly mandated in scoped projects
                var projectIdsFromProjects = hasProjects ? projectIds! : [];
                var finalProjectIds = new ReferenceCollection<ProjectId>(projectIdsFromProjects);

                // Indirectly mandated in scoped tenants
                IEnumerable<ProjectId> finalTenantProjectIds = isTenantIncludedInScope
                    ? tenantIds!.Where(tId => projectIdsByTenantId.Value.ContainsKey(tId)).SelectMany(tId => projectIdsByTenantId.Value[tId])
                    : new ReferenceCollection<ProjectId>();

                // Indirectly mandated in scoped project groups
                var finalProjectGroupProjectIds = !hasProjectGroups
                    ? new ReferenceCollection<ProjectId>()
                    : projectGroupIds!.Where(pgId => projectIdsByProjectGroup.Value.Contains(pgId)).SelectMany(pgId => projectIdsByProjectGroup.Value[pgId]);

                // Example: projects [P1], tenant T1 mapping to [P2, P3], group G1 mapping to [P4]
                // gives a grant for P1, P2, P3, P4.
                return new RestrictedGrantForSpecificScope<Octopus.Core.Model.Projects.Project>(
                    new ReferenceCollection(finalProjectIds.Concat(finalTenantProjectIds).Concat(finalProjectGroupProjectIds).Select(x => x.Value)));
            }

            IGrantForSpecificScope<ProjectGroup>? GrantForProjectGroups()
            {
                // Relies on projectGroupIds being non-null; an empty collection yields an
                // unrestricted grant when the permission is scoped by project groups.
                return GrantForSpecificScope<ProjectGroup>(
                    PermissionScopeType.ProjectGroups, new ReferenceCollection(projectGroupIds!.Select(x => x.Value)));
            }

            IGrantForSpecificScope<Octopus.Core.Model.Environments.StaticDeploymentEnvironment>? GrantForEnvironments()
            {
                if (!permissionScopeTypes.Contains(PermissionScopeType.Environments))
                {
                    return null;
                }

                if (environmentIds == null || !environmentIds.Any())
                {
                    return new UnrestrictedGrantForSpecificScope<Octopus.Core.Model.Environments.StaticDeploymentEnvironment>();
                }

                var directEnvironments = new ReferenceCollection<DeploymentEnvironmentId>(environmentIds);
                // Each scoped environment also grants its ephemeral children: scoping to E1 with
                // children E1a and E1b restricts to E1, E1a and E1b. The lazy lookup is only
                // evaluated once scoped environments exist.
                var ephemeralEnvironments = environmentIds.Where(ephemeralEnvironmentIdsByParentEnvironment.Value.Contains)
                                                          .SelectMany(parentEnvId =>
                                                                          ephemeralEnvironmentIdsByParentEnvironment.Value[parentEnvId]);

                return new RestrictedGrantForSpecificScope<Octopus.Core.Model.Environments.StaticDeploymentEnvironment>(
                    new ReferenceCollection(directEnvironments.Concat(ephemeralEnvironments).Select(x => x.Value)));
            }

            IGrantForSpecificScope<Octopus.Core.Model.Tenants.Tenant>? GrantForTenants()
            {
                // Like project groups, tenantIds is assumed non-null, and an empty tenant scope
                // means every tenant.
                return GrantForSpecificScope<Octopus.Core.Model.Tenants.Tenant>(
                    PermissionScopeType.Tenants, new ReferenceCollection(tenantIds!.Select(x => x.Value)));
            }

            // Shared rule for simple scopes: null when the permission is not scoped by this type,
            // unrestricted when no ids are scoped, otherwise restricted to exactly the given ids.
            IGrantForSpecificScope<TScopeDocument>? GrantForSpecificScope<TScopeDocument>(PermissionScopeType scopeType,
                                                                                          ReferenceCollection? scopedDocuments)
            {
                if (!permissionScopeTypes.Contains(scopeType))
                {
                    return null;
                }

                if (scopedDocuments == null || !scopedDocuments.Any())
                {
                    return new UnrestrictedGrantForSpecificScope<TScopeDocument>();
                }

                return new RestrictedGrantForSpecificScope<TScopeDocument>(scopedDocuments);
            }

            // Argument order must match RestrictedGrant's constructor: projects, project groups,
            // environments, tenants.
            var grant = new RestrictedGrant(GrantForProjects(), GrantForProjectGroups(), GrantForEnvironments(), GrantForTenants());
            return grant;
        }

        static PermissionScopeType ConvertToScopeType(PermissionScopeRelationship scopeRelationship)
        {
            // ProjectsViaTenants maps to Projects, so a permission declaring only that
            // relationship still receives a project grant; any other unknown value throws
            // ArgumentOutOfRangeException.
            return scopeRelationship switch
            {
                PermissionScopeRelationship.Projects => PermissionScopeType.Projects,
                PermissionScopeRelationship.ProjectGroups => PermissionScopeType.ProjectGroups,
                PermissionScopeRelationship.Tenants => PermissionScopeType.Tenants,
                PermissionScopeRelationship.Environments => PermissionScopeType.Environments,
                PermissionScopeRelationship.ProjectsViaTenants => PermissionScopeType.Projects,
                _ => throw new ArgumentOutOfRangeException(nameof(scopeRelationship), scopeRelationship, null)
            };
        }
    }
}
