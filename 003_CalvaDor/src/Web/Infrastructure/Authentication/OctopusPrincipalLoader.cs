/*
 * Builds an OctopusPrincipal either for a user together with that user's permission set, or for a
 * single team. For a user, it finds the teams the user belongs to directly or through external
 * security groups. It then loads those teams' scoped roles, the role definitions, and the projects
 * and tenants in the spaces those roles reference, and passes them all to
 * AllPartitionsPermissionSet. Every read runs in a pessimistic retriable transaction on the system
 * relational store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CalvaDor.MessageContracts;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Security.Permissions;
using Octopus.Data.Model.User;
using CalvaDor.Permissions;
using CalvaDor.Web.Infrastructure.Security;
using CalvaDor.Web.Infrastructure.Security.DocumentRestrictions;

namespace CalvaDor.Web.Infrastructure.Authentication
{
    public class OctopusPrincipalLoader : IOctopusPrincipalLoader
    {
        private readonly IRawRelationalStore systemRelationalStore;
        private readonly IPermissionScopes restrictions;

        public OctopusPrincipalLoader(IRawRelationalStore systemRelationalStore, IPermissionScopes restrictions)
        {
            this.systemRelationalStore = systemRelationalStore;
            this.restrictions = restrictions;
        }

        /// <summary>
        /// Returns null when no user has the given id, so callers have to handle a missing
        /// principal.
        /// </summary>
        public OctopusPrincipal GetPrincipalForUser(string userId, AuthenticationSourceDescriptor sourceDescriptor)
        {
            var user = GetUser(userId);
            if (user == null)
            {
                return null;
            }

            return GetPrincipalForUser(user, sourceDescriptor);
        }

        public OctopusPrincipal GetPrincipalForUser(IUser user, AuthenticationSourceDescriptor sourceDescriptor)
        {
            // External group ids come from the user record and are kept in a set for the overlap
            // test against each team.
            var userExternalGroups = new HashSet<string>(user.GetSecurityGroups());

            using (var transaction = systemRelationalStore.BeginTransaction(RetriableOperation.Pessimistic, nameof(OctopusPrincipalLoader)))
            {
                var query = transaction.Query<Team>();
                // Every team is loaded and filtered in memory, so the cost grows with the total
                // number of teams.
                var teamsPresent = query.ToList();
                var teamsAssignedToUserDirectly = teamsPresent.Where(t => t.MemberUserIds.Contains(user.Id));
                var teamsAssignedByExternalGroup = teamsPresent.Where(t =>
                    userExternalGroups.Overlaps(t.ExternalSecurityGroups.Select(z => z.Id)));

                // Union drops a team that matches both directly and through a group, so each team
                // id appears once. For example, a user who is a direct member of team A and a
                // group member of teams A and B gets two ids.
                var teamMemberShips = teamsAssignedToUserDirectly.Union(teamsAssignedByExternalGroup)
                    .ToList().Select(t => t.Id).ToArray();

                var permissionSet = CreatePermissionSet(transaction, teamMemberShips);
                return OctopusPrincipal.CreateFrom(user, userExternalGroups.ToList(), permissionSet, sourceDescriptor, new ReferenceCollection(teamMemberShips));
            }
        }

        public OctopusPrincipal GetPrincipalForTeam(string teamId,
            AuthenticationSourceDescriptor authenticationSourceDescriptor)
        {
            using (var transaction = systemRelationalStore.BeginTransaction(RetriableOperation.Pessimistic, nameof(OctopusPrincipalLoader)))
            {
                var permissionSet = CreatePermissionSet(transaction, teamId);
                // The principal is the system user with no external groups, and its permissions
                // come only from the given team.
                return OctopusPrincipal.CreateFrom(User.SystemUser, null, permissionSet, authenticationSourceDescriptor, new ReferenceCollection(teamId));
            }
        }

        private IAllPartitionsPermissionSet CreatePermissionSet(Nevermore.IRelationalTransaction transaction, params string[] thisUserTeamIds)
        {
            var spaces = transaction.Query<Core.Model.Spaces.Space>().ToList();
            var userRoleQuery = transaction.Query<ScopedUserRole>().Where("TeamId", ArraySqlOperand.IsIn, thisUserTeamIds);
            // The space list becomes a literal IN filter, with any single quote in an id doubled.
            // For example, spaces Spaces-1 and Spaces-2 give "SpaceId in ('Spaces-1', 'Spaces-2')
            // OR SpaceId is null". With no spaces, only roles with a null SpaceId are kept.
            userRoleQuery = spaces.Any() ? userRoleQuery.Where("SpaceId in (" + string.Join(", ", spaces.Select(s => "'" + s.Id.Replace("'", "''") + "'")) + ") OR SpaceId is null") : userRoleQuery.Where(s => s.SpaceId == null);

            var allScopedRoleIds = userRoleQuery.ToList();
            // Non-null space ids from the scoped roles limit which projects and tenants are
            // loaded; roles without a space add no spaces.
            var allSpaces = allScopedRoleIds.Select(sr => sr.SpaceId).Distinct().Where(spaceId => spaceId != null).ToList();
            var allRoleIds = allScopedRoleIds.Select(sr => sr.UserRoleId).Distinct().ToArray();

            // Each role definition is loaded once per distinct role id, even when several teams
            // share a role.
            var allUserPermissions = transaction.Query<UserRole>().Where("Id", ArraySqlOperand.IsIn, allRoleIds).Stream().ToArray();
            var allProjects = transaction.Query<Core.Model.Projects.Project>().Where("SpaceId", ArraySqlOperand.IsIn, allSpaces).Stream().ToArray();
            var allTenants = transaction.Query<Core.Model.Tenants.Tenant>().Where("SpaceId", ArraySqlOperand.IsIn, allSpaces).Stream().ToArray();

            return new AllPartitionsPermissionSet(allScopedRoleIds, allUserPermissions, allProjects, allTenants, restrictions);
        }

        /// <summary>
        /// Uses its own transaction, which is closed before GetPrincipalForUser(IUser) opens
        /// another.
        /// </summary>
        private IUser GetUser(string userId)
        {
            using (var transaction = systemRelationalStore.BeginTransaction(RetriableOperation.Pessimistic, nameof(OctopusPrincipalLoader)))
            {
                return transaction.Load<Core.Model.Users.User>(userId);
            }
        }
    }
}
