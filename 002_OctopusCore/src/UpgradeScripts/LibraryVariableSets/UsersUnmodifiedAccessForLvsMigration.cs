/*
 * Works out one user's effective permissions from teams, scoped user roles and user roles. At
 * construction it finds the teams the user belongs to, directly or through an external security
 * group. It then groups the scoped user roles those teams hold by space, filing a null space under
 * the system partition key. The public queries read that grouping and look up each role's granted
 * permissions through AllData's id-keyed role dictionary.
 */
using System.Collections.Generic;
using System.Linq;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.UpgradeScripts.LibraryVariableSets
{
    public class UsersUnmodifiedAccessForLvsMigration
    {
        /// <summary>
        /// Keyed by space id, or by the system partition key for spaceless roles; only spaces named
        /// by some scoped user role get a key.
        /// </summary>
        private readonly IReadOnlyDictionary<SpaceId, List<ScopedUserRoleForLvsMigration>> allThisUsersScopedUserRolesKeyedBySpaceId;
        private readonly AllData allData;

        /// <summary>
        /// allData must be assigned before the grouping is built, since SpaceGroupedScopedUserRoles
        /// reads it.
        /// </summary>
        UsersUnmodifiedAccessForLvsMigration(AllData allData, UserForLvsMigration userPerformingAction)
        {
            this.allData = allData;
            allThisUsersScopedUserRolesKeyedBySpaceId = SpaceGroupedScopedUserRoles(userPerformingAction);
        }

        public static UsersUnmodifiedAccessForLvsMigration SetupWithLoadedData(UserForLvsMigration user,
            List<TeamForLvsMigration> teams,
            List<ScopedUserRoleForLvsMigration> scopedUserRoles,
            List<UserRoleForLvsMigration> userRoles)
        {
            return new UsersUnmodifiedAccessForLvsMigration(new AllData(teams, scopedUserRoles, userRoles), user);
        }

        /// <summary>
        /// A null spaceId reads the system partition. Role ids are de-duplicated before lookup, and
        /// the HashSet merges permissions granted by several roles. A role id missing from the
        /// loaded user roles makes the lookup throw KeyNotFoundException.
        /// </summary>
        public HashSet<PermissionForLvsMigration> SpacePermissions(SpaceId spaceId)
        {
            return GetScopedUserRolesInPartition(spaceId)
                .Select(x => x.UserRoleId)
                .Distinct()
                .Select(id => allData.GetUserRole(id))
                .SelectMany(u => u.GrantedSpacePermissions)
                .ToHashSet();
        }

        public HashSet<PermissionForLvsMigration> SystemPermissions()
        {
            // Spans every partition, so a role held in any space adds its system permissions.
            return allThisUsersScopedUserRolesKeyedBySpaceId.SelectMany(x => x.Value.Select(u => u.UserRoleId)).Distinct().SelectMany(id => allData.GetUserRole(id).GrantedSystemPermissions).ToHashSet();
        }

        public ScopedUserRoleForLvsMigration[] ScopedUserRolesWithSpacePermission(SpaceId spaceId, PermissionForLvsMigration permission)
        {
            // Keeps every matching scoped user role, even when several point at the same user
            // role.
            return GetScopedUserRolesInPartition(spaceId)
                .Where(existingSur => allData.GetUserRole(existingSur.UserRoleId).GrantedSpacePermissions.Contains(permission))
                .ToArray();
        }

        IEnumerable<ScopedUserRoleForLvsMigration> GetScopedUserRolesInPartition(SpaceId spaceId)
        {
            var partitionToTarget = spaceId ?? Spaces.SystemPartition.Key;
            // A space where the user holds no scoped roles yields an empty list instead of a
            // missing-key exception.
            return !allThisUsersScopedUserRolesKeyedBySpaceId.ContainsKey(partitionToTarget)
                ? new List<ScopedUserRoleForLvsMigration>()
                : allThisUsersScopedUserRolesKeyedBySpaceId[partitionToTarget];
        }

        Dictionary<SpaceId, List<ScopedUserRoleForLvsMigration>> SpaceGroupedScopedUserRoles(UserForLvsMigration userPerformingAction)
        {
            var spaces = allData.ScopedUserRoles.Select(sur => sur.SpaceId).ToHashSet();
            var teamsUserIsAMemberOf = FilterToTeamsUserIsMemberOf(userPerformingAction, allData.Teams);

            // A team with no space counts in every space; for the system partition only system
            // teams qualify. Example: the user is in system team T1 and in team T2 of space S1, so
            // S1 maps to [T1, T2] and another space S2 maps to [T1].
            var teamIdsUserIsAMemberOfKeyedBySpace = spaces.ToDictionary(spaceId => spaceId ?? Spaces.SystemPartition.Key, spaceId =>
                teamsUserIsAMemberOf
                    .Where(t => t.SpaceId == null || t.SpaceId == spaceId)
                    .Select(x => x.Id)
                    .ToArray());

            // Keeps a scoped user role only if it lies in exactly this space and its team is one
            // of the user's teams there; a space with no matches still gets an empty list.
            return spaces.ToDictionary(spaceId => spaceId ?? Spaces.SystemPartition.Key, spaceId =>
                allData.ScopedUserRoles
                    .Where(existingSur =>
                        existingSur.SpaceId == spaceId
                        && teamIdsUserIsAMemberOfKeyedBySpace[spaceId ?? Spaces.SystemPartition.Key].Contains(existingSur.TeamId))
                    .ToList());

            static IEnumerable<TeamForLvsMigration> FilterToTeamsUserIsMemberOf(UserForLvsMigration user, IEnumerable<TeamForLvsMigration> allTeams)
            {
                // Membership is a direct user id match or any overlap between the user's security
                // groups and the team's external group ids.
                var userExternalGroups = new HashSet<string> (user.GetSecurityGroups()); 
                return allTeams.Where(t =>
                    t.MemberUserIds.Contains(user.Id) || userExternalGroups.Overlaps(t.ExternalSecurityGroups.Select(e => e.Id)));
            }
        }

        class AllData
        {
            /// <summary>
            /// Built once from UserRoles; ToDictionary throws if two roles share an id.
            /// </summary>
            readonly Dictionary<string, UserRoleForLvsMigration> userRolesKeyed;

            /// <summary>
            /// Loads all three lists through the query executor, while SetupWithLoadedData uses the
            /// other constructor with lists already loaded.
            /// </summary>
            public AllData(ILvsMigrationQueryExecutor lvsMigrationQueryExecutor)
            {
                var executor = lvsMigrationQueryExecutor;
                Teams = executor.QueryTeam();
                ScopedUserRoles = executor.QueryScopedUserRole();
                UserRoles = executor.QueryUserRole();
                userRolesKeyed = UserRoles.ToDictionary(x => x.Id);
            }

            public AllData(List<TeamForLvsMigration> teams, List<ScopedUserRoleForLvsMigration> surs, List<UserRoleForLvsMigration> userRoles)
            {
                Teams = teams;
                ScopedUserRoles = surs;
                UserRoles = userRoles;
                userRolesKeyed = UserRoles.ToDictionary(x => x.Id);
            }

            public List<TeamForLvsMigration> Teams { get; }
            public List<ScopedUserRoleForLvsMigration> ScopedUserRoles { get; }
            public List<UserRoleForLvsMigration> UserRoles { get; }

            public UserRoleForLvsMigration GetUserRole(string userRoleId)
            {
                return userRolesKeyed[userRoleId];
            }
        }
    }
}
