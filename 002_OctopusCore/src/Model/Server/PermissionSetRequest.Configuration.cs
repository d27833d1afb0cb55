using System.Collections.Generic;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Core.Spaces;

namespace Octopus.Core.Model.Server
{
    /// <summary>
    /// The rest of PermissionSetRequest: projecting the user's teams, and the permissions as they are configured on
    /// those teams' roles (as opposed to the effective permissions read from the principal).
    /// </summary>
    public partial class PermissionSetRequest
    {
        /// <summary>
        /// Projects the teams the user is a member of, read with the access level decided before: every team when
        /// the caller may view this user's permissions, otherwise only the teams the caller can see. GetTeams
        /// compares the result with the full membership to tell whether it is complete.
        /// </summary>
        public IRestrictedPermissionSetRequest BuildProjectedTeams()
        {
            var memberOfTeamIds = teamIdsUserIsAMemberOf!;
            projectedTeams = queryExecutorWithPermissions
                .ForSpaceContext(SpacePartitionsDefinition.AllPartitions(), "The user's teams are projected from every space")
                .Query<TeamReadModel>()
                .AsSingleQuery()
                .Where(t => memberOfTeamIds.Contains(t.Id))
                .ToList()
                .Select(t => new ProjectedTeamReferenceDataItem(user,
                    t.Id,
                    t.Name,
                    t.TeamExternalSecurityGroups.Select(g => new NamedReferenceItem(g.GroupId, g.DisplayName, g.DisplayIdAndName)),
                    t.TeamMembers.Any(m => m.UserId == user.Id),
                    t.SpaceId!))
                .ToList();

            return this;
        }

        /// <summary>
        /// One restriction for each space-level role assignment of the projected teams, for each space permission
        /// the role grants, with the scopes taken as configured on the assignment. Scopes the permission cannot be
        /// restricted by are left empty.
        /// </summary>
        public SpacePermissions GetSpacePermissionsForConfiguration()
        {
            var scopedUserRoles = ScopedUserRolesOfProjectedTeams().Where(sur => sur.IsSpaceScoped()).ToList();
            var userRoles = UserRolesById(scopedUserRoles);

            var result = new Dictionary<Permission, List<UserPermissionRestriction>?>();
            foreach (var (permission, restrictions) in scopedUserRoles
                         .Where(sur => userRoles.ContainsKey(sur.UserRoleId))
                         .SelectMany(sur => userRoles[sur.UserRoleId].GrantedSpacePermissions.Select(p => (p.Permission, Restriction: RestrictionFor(sur, p.Permission))))
                         .GroupBy(p => p.Permission, p => p.Restriction)
                         .Select(g => (g.Key, g.Distinct(UserPermissionRestriction.UserPermissionRestrictionComparer).ToList())))
            {
                result[permission] = restrictions;
            }

            return new SpacePermissions(result, ProjectedTeamsAreComplete());
        }

        /// <summary>
        /// The system permissions granted by the roles assigned to the projected teams, in any partition.
        /// </summary>
        public SystemPermissions GetSystemPermissionsForConfiguration()
        {
            var scopedUserRoles = ScopedUserRolesOfProjectedTeams();
            var userRoles = UserRolesById(scopedUserRoles);

            var permissions = scopedUserRoles
                .Where(sur => userRoles.ContainsKey(sur.UserRoleId))
                .SelectMany(sur => userRoles[sur.UserRoleId].GrantedSystemPermissions.Select(p => p.Permission))
                .Distinct()
                .ToList();

            return new SystemPermissions(permissions, ProjectedTeamsAreComplete());
        }

        List<ScopedUserRole> ScopedUserRolesOfProjectedTeams()
        {
            var teamIds = projectedTeams.Select(t => t.Id).ToArray();
            return queryExecutorWithPermissions
                .ForSpaceContext(SpacePartitionsDefinition.AllPartitions(), "Roles are assigned to teams in every space and in the system partition")
                .Query<ScopedUserRole>()
                .Where(sur => teamIds.Contains(sur.TeamId))
                .ToList();
        }

        Dictionary<string, UserRole> UserRolesById(IEnumerable<ScopedUserRole> scopedUserRoles)
        {
            var userRoleIds = scopedUserRoles.Select(sur => sur.UserRoleId).Distinct().ToArray();
            return userRoleDocumentStore.ForSystemContext()
                .Query()
                .Where(ur => userRoleIds.Contains(ur.Id))
                .ToList()
                .ToDictionary(ur => ur.Id);
        }

        UserPermissionRestriction RestrictionFor(ScopedUserRole scopedUserRole, Permission permission)
        {
            var scopeRelationships = permissionScopes.GetScopeRelationshipsFor(permission);
            return new UserPermissionRestriction
            {
                RestrictedToProjectIds = scopeRelationships.Contains(PermissionScopeRelationship.Projects)
                    ? new ReferenceCollection<ProjectId>(scopedUserRole.ProjectsInScope.Select(p => p.ProjectId))
                    : new ReferenceCollection<ProjectId>(),
                RestrictedToEnvironmentIds = scopeRelationships.Contains(PermissionScopeRelationship.Environments)
                    ? new ReferenceCollection<DeploymentEnvironmentId>(scopedUserRole.DeploymentEnvironmentsInScope.Select(e => e.DeploymentEnvironmentId))
                    : new ReferenceCollection<DeploymentEnvironmentId>(),
                RestrictedToTenantIds = scopeRelationships.Intersect(new[] { PermissionScopeRelationship.Tenants, PermissionScopeRelationship.ProjectsViaTenants }).Any()
                    ? new ReferenceCollection<TenantId>(scopedUserRole.TenantsInScope.Select(t => t.TenantId))
                    : new ReferenceCollection<TenantId>(),
                RestrictedToProjectGroupIds = scopeRelationships.Intersect(new[] { PermissionScopeRelationship.ProjectGroups, PermissionScopeRelationship.Projects }).Any()
                    ? new ReferenceCollection(scopedUserRole.ProjectGroupsInScope.Select(g => g.ProjectGroupId))
                    : new ReferenceCollection(),
                SpaceId = scopedUserRole.SpaceId
            };
        }

        /// <summary>
        /// The same test GetTeams makes: the configuration covers everything only when every team the user is a
        /// member of was projected.
        /// </summary>
        bool ProjectedTeamsAreComplete()
            => new HashSet<string>(teamIdsUserIsAMemberOf!).SetEquals(projectedTeams.Select(x => x.Id));
    }
}
