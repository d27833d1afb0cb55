/*
 * Holds one load of teams, scoped user roles and user roles, read through the migration query
 * executor, together with the ID of the space being migrated. Because the constructor is private,
 * instances come only from Load. The same lists are handed to every migration step that receives
 * this object.
 */
using System.Collections.Generic;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.UpgradeScripts.LibraryVariableSets
{
    public class ExistingData
    {
        ExistingData(List<TeamForLvsMigration> teams, List<ScopedUserRoleForLvsMigration> scopedUserRoles, List<UserRoleForLvsMigration> userRoles, SpaceForLvsMigration operatingInSpace)
        {
            // Only the space's Id is kept; the space object itself is not stored.
            SpaceId = operatingInSpace.Id;
            Teams = teams;
            ScopedUserRoles = scopedUserRoles;
            UserRoles = userRoles;
        }

        public SpaceId SpaceId { get; }
        public List<TeamForLvsMigration> Teams { get; }
        public List<ScopedUserRoleForLvsMigration> ScopedUserRoles { get; }
        public List<UserRoleForLvsMigration> UserRoles { get; }

        public static ExistingData Load(ILvsMigrationQueryExecutor lvsMigrationQueryExecutor, SpaceForLvsMigration operatingInSpace)
        {
            var executor = lvsMigrationQueryExecutor;
            var teams = executor.QueryTeam();
            var scopedUserRoles = executor.QueryScopedUserRole();
            var userRoles = executor.QueryUserRole();
            return new ExistingData(teams, scopedUserRoles, userRoles, operatingInSpace);
        }
    }
}
