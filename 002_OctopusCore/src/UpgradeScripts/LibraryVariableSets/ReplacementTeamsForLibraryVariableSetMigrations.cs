/*
 * Runs the replacement-team migration for one space and yields its results in two batches. The
 * first batch creates user roles from access plans built for RemoveFromLvsSur decisions. The
 * second runs the chained team steps, which receive those new roles, so it runs only when the
 * caller moves past the first batch.
 */
using System.Collections.Generic;

namespace Octopus.Core.UpgradeScripts.LibraryVariableSets
{
    public class ReplacementTeamsForLibraryVariableSetMigrations
    {
        public IEnumerable<IEnumerable<MigrationResult>> Migrate(ILvsMigrationQueryExecutor lvsMigrationQueryExecutor, ExistingData spaceAccessData, List<RequiredMigration> migrationDecisions)
        {
            var plannedAccessMigrations = AccessMigration.Setup(spaceAccessData).PlannedAccessMigrations(migrationDecisions.Are(MigrationType.RemoveFromLvsSur));
            var newlyCreatedUserRoles = UserRolesMigration.Create(lvsMigrationQueryExecutor, plannedAccessMigrations);
            yield return newlyCreatedUserRoles.MigrationResults();

            yield return TeamMigration.Setup(lvsMigrationQueryExecutor, spaceAccessData, newlyCreatedUserRoles, plannedAccessMigrations).PreserveAllAccessInOtherSpaces().PreserveOtherTypesOfAccessInThisSpace().RemoveUsersFromSourceTeamsInThisSpace().FinalMigrationResults();
        }
    }
}
