/*
 * Runs the access migration for one space in two phases. First it loads an ExistingData snapshot
 * and asks each user access evaluator from UserAccessLoader which migrations that user needs, then
 * flattens the per-user lists into one decision list. Next it passes the snapshot and all
 * decisions to the unrestricted, restricted and replacement team migrators, in that order, and
 * collects their results. Both the decisions and the results are returned.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.UpgradeScripts.LibraryVariableSets;

namespace Octopus.Core.UpgradeScripts.LibraryVariableSets
{
    public class MigrateLibraryVariableSetAccess
    {
        /// <summary>
        /// Label passed to UserAccessLoader along with the executor and the space.
        /// </summary>
        const string Source = "LibraryVariableSet View and Edit upgrade check";
        readonly UserAccessLoader userAccessLoader;
        readonly UnrestrictedLibraryVariableSetMigrations unrestrictedTeamMigrations;
        readonly RestrictedLibraryVariableSetMigrations restrictedTeamMigrations;
        readonly ReplacementTeamsForLibraryVariableSetMigrations replacementTeamMigrations;

        public MigrateLibraryVariableSetAccess(UserAccessLoader userAccessLoader, UnrestrictedLibraryVariableSetMigrations unrestrictedTeamMigrations, RestrictedLibraryVariableSetMigrations restrictedTeamMigrations,
            ReplacementTeamsForLibraryVariableSetMigrations replacementTeamMigrations)
        {
            this.userAccessLoader = userAccessLoader;
            this.unrestrictedTeamMigrations = unrestrictedTeamMigrations;
            this.restrictedTeamMigrations = restrictedTeamMigrations;
            this.replacementTeamMigrations = replacementTeamMigrations;
        }

        public (List<RequiredMigration> migrationDecisions, List<MigrationResult> migrationResults) Migrate(ILvsMigrationQueryExecutor lvsMigrationQueryExecutor, SpaceForLvsMigration space)
        {
            var existingData = ExistingData.Load(lvsMigrationQueryExecutor, space);

            // ToList forces every evaluator to run now, because ApplyMigrations reads
            // migrationDecisions and needs the complete list.
            var migrationDecisions = GetUserAccessDecisions()
                .SelectMany(x => x)
                .ToList();

            // ApplyMigrations is a lazy iterator, so ToList is what runs all three migrators,
            // before Migrate returns.
            var results = ApplyMigrations().ToList();

            return (migrationDecisions, results);

            IEnumerable<List<RequiredMigration>> GetUserAccessDecisions()
            {
                foreach (var classificationResult in userAccessLoader.GetUserAccessEvaluators(lvsMigrationQueryExecutor, Source, space))
                {
                    yield return UserLibraryVariableSetAccessMigrator.Load(classificationResult, existingData, space)
                        .DetermineMigrations()
                        .ToList();
                }
            }

            IEnumerable<MigrationResult> ApplyMigrations()
            {
                foreach (var unrestrictedSuccess in unrestrictedTeamMigrations.Migrate(lvsMigrationQueryExecutor, existingData, migrationDecisions))
                    yield return unrestrictedSuccess;

                foreach (var restrictedSuccess in restrictedTeamMigrations.Migrate(lvsMigrationQueryExecutor, existingData, migrationDecisions))
                    yield return restrictedSuccess;

                // The replacement migrator yields groups of results, which are flattened into the
                // same stream.
                foreach (var replacementSuccess in replacementTeamMigrations.Migrate(lvsMigrationQueryExecutor, existingData, migrationDecisions).SelectMany(x=>x))
                    yield return replacementSuccess;
            }
        }
    }
}
