using System.Collections.Generic;

namespace Octopus.Core.UpgradeScripts.LibraryVariableSets
{
    /// <summary>
    /// Reads users, teams, scoped user roles and user roles once, and gives one access evaluator
    /// per user for the space being migrated.
    /// </summary>
    public class UserAccessLoader
    {
        /// <summary>
        /// The source names the check the evaluators are loaded for.
        /// </summary>
        public IEnumerable<UserAccessEvaluator> GetUserAccessEvaluators(ILvsMigrationQueryExecutor lvsMigrationQueryExecutor, string source, SpaceForLvsMigration space)
        {
            var users = lvsMigrationQueryExecutor.QueryUser();
            var teams = lvsMigrationQueryExecutor.QueryTeam();
            var scopedUserRoles = lvsMigrationQueryExecutor.QueryScopedUserRole();
            var userRoles = lvsMigrationQueryExecutor.QueryUserRole();

            foreach (var user in users)
            {
                var unmodifiedAccess = UsersUnmodifiedAccessForLvsMigration.SetupWithLoadedData(user, teams, scopedUserRoles, userRoles);
                yield return new UserAccessEvaluator(user, unmodifiedAccess, space);
            }
        }
    }
}
