using System.Collections.Generic;
using System.Linq;

namespace Octopus.Core.UpgradeScripts.LibraryVariableSets
{
    /// <summary>
    /// Inserts the copies of the user roles held by the teams being mirrored (copies without library
    /// variable set view and edit), once per source role, and finds the copy made for a source role.
    /// </summary>
    internal class UserRolesMigration : LvsMigration
    {
        readonly Dictionary<string, UserRoleForLvsMigration> createdByLegacyName;

        UserRolesMigration(Dictionary<string, UserRoleForLvsMigration> createdByLegacyName)
        {
            this.createdByLegacyName = createdByLegacyName;
        }

        /// <summary>
        /// Copies planned for the same source role share its legacy name; the first one is inserted
        /// and stands for all.
        /// </summary>
        public static UserRolesMigration Create(ILvsMigrationQueryExecutor lvsMigrationQueryExecutor, AccessMigration plannedAccessMigrations)
        {
            var rolesToCreate = plannedAccessMigrations.Instances()
                .SelectMany(i => i.RolesToClone)
                .GroupBy(r => r.Name)
                .Select(g => g.First())
                .ToList();

            lvsMigrationQueryExecutor.InsertUserRoles(rolesToCreate);

            return new UserRolesMigration(rolesToCreate.ToDictionary(r => r.Name));
        }

        public IEnumerable<MigrationResult> MigrationResults() => createdByLegacyName.Values.Select(MigrationResult.UserRoleCreated).ToList();

        public UserRoleForLvsMigration Find(UserRoleForLvsMigration source) => createdByLegacyName[LegacyName(source)];

        /// <summary>
        /// The copy keeps the source id until it is inserted, when a new id is allocated.
        /// </summary>
        public static UserRoleForLvsMigration CloneRoleWithoutLvsPermissions(UserRoleForLvsMigration source)
        {
            return new UserRoleForLvsMigration(source.Id, LegacyName(source), new UserRoleForLvsMigration.UserRoleForLvsMigrationJson
            {
                Description = LegacyDescription("role", source),
                GrantedSpacePermissions = source.GrantedSpacePermissions
                    .Where(p => p != PermissionForLvsMigration.LibraryVariableSetView && p != PermissionForLvsMigration.LibraryVariableSetEdit)
                    .ToList(),
                GrantedSystemPermissions = source.GrantedSystemPermissions.ToList(),
                CanBeDeleted = true
            });
        }
    }
}
