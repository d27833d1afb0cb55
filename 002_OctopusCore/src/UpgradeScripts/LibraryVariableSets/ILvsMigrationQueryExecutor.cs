/*
 * Data access for the migration. Four queries load users, teams, scoped user roles and user roles
 * as lists, while spaces come back as a sequence. Update and insert calls write scoped user roles,
 * teams and user roles, with a separate bulk user role insert.
 */
using System.Collections.Generic;

namespace Octopus.Core.UpgradeScripts.LibraryVariableSets
{
    public interface ILvsMigrationQueryExecutor
    {
        List<UserForLvsMigration> QueryUser();
        List<TeamForLvsMigration> QueryTeam();
        List<ScopedUserRoleForLvsMigration> QueryScopedUserRole();
        List<UserRoleForLvsMigration> QueryUserRole();
        IEnumerable<SpaceForLvsMigration> QuerySpaces();
        void UpdateSur(ScopedUserRoleForLvsMigration sur);
        void UpdateTeam(TeamForLvsMigration team);
        void InsertUserRoles(IEnumerable<UserRoleForLvsMigration> items);
        void InsertUserRole(UserRoleForLvsMigration userRole);
        void InsertTeam(TeamForLvsMigration cloneOfTeam);
        void InsertScopedUserRole(ScopedUserRoleForLvsMigration sur);
    }
}
