/*
 * Clones scoped user roles onto a newly created team and points each clone at the user role
 * created in place of its original. The existing and the newly created user role collections are
 * passed in at Setup and are only read here.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Octopus.Core.UpgradeScripts.LibraryVariableSets
{
    internal class ScopedUserRoleMigration : LvsMigration
    {
        readonly ILvsMigrationQueryExecutor lvsMigrationQueryExecutor;
        readonly List<UserRoleForLvsMigration> existingUserRoles;
        readonly UserRolesMigration newlyCreatedUserRoles;

        ScopedUserRoleMigration(ILvsMigrationQueryExecutor lvsMigrationQueryExecutor,
            List<UserRoleForLvsMigration> existingUserRoles,
            UserRolesMigration newlyCreatedUserRoles)
        {
            this.lvsMigrationQueryExecutor = lvsMigrationQueryExecutor;
            this.existingUserRoles = existingUserRoles;
            this.newlyCreatedUserRoles = newlyCreatedUserRoles;
        }

        public static ScopedUserRoleMigration Setup(ILvsMigrationQueryExecutor lvsMigrationQueryExecutor,
            List<UserRoleForLvsMigration> existingUserRoles,
            UserRolesMigration newlyCreatedUserRoles)
        {
            return new ScopedUserRoleMigration(lvsMigrationQueryExecutor, existingUserRoles, newlyCreatedUserRoles);
        }

        public void CreateMirrorScopedUserRoles(IEnumerable<ScopedUserRoleForLvsMigration> scopedUserRolesToClone,
            TeamForLvsMigration teamToLinkTo)
        {
            foreach (var sur in scopedUserRolesToClone)
            {
                // The passed role objects are changed in place, so after the call any caller
                // holding them sees the new team and user role ids.
                sur.TeamId = teamToLinkTo.Id;

                // Single throws unless exactly one existing role has this id, so every cloned role
                // must reference a loaded user role.
                var source = existingUserRoles.Single(x => x.Id == sur.UserRoleId);
                var newUserRole = newlyCreatedUserRoles.Find(source);

                sur.UserRoleId = newUserRole.Id!;

                lvsMigrationQueryExecutor.InsertScopedUserRole(sur);
            }
        }
    }
}
