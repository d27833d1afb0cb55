/*
 * Builds up to two teams in one space for users who keep unrestricted library variable set access:
 * one team for view, and one for view and edit. Each team gets its users and the security groups
 * they share with their source teams. The team is inserted first, then the user role is created if
 * missing, and the team is bound to that role through a scoped role with no scoping. Results come
 * from iterators, so nothing is written until the caller enumerates them.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities.Extensions;

namespace Octopus.Core.UpgradeScripts.LibraryVariableSets
{
    /// <summary>
    /// Creates one team for the users who keep unrestricted library variable set view, and one for
    /// those who keep view and edit, each with a scoped role that has no scoping.
    /// </summary>
    public class UnrestrictedLibraryVariableSetMigrations : LibraryVariableSetMigrations
    {
        public const string ViewTeamName = "Octopus Created - Unrestricted LibraryVariableSet View Team";
        public const string EditTeamName = "Octopus Created - Unrestricted LibraryVariableSet View & Edit Team";

        public UnrestrictedLibraryVariableSetMigrations(SpaceForLvsMigration space) : base(space)
        {
        }

        public IEnumerable<MigrationResult> Migrate(ILvsMigrationQueryExecutor lvsMigrationQueryExecutor, ExistingData existingData, IReadOnlyCollection<RequiredMigration> migrations)
        {
            // The view team takes only the view permission, while the edit team below takes both
            // view and edit, each with its own role id and name.
            foreach (var result in CreateUnrestrictedTeam(lvsMigrationQueryExecutor, existingData, migrations.Are(MigrationType.JoinUnrestrictedLvsViewTeam), ViewTeamName,
                         new[] { PermissionForLvsMigration.LibraryVariableSetView }, "userroles-libraryvariablesetviewer", "Library Variable Set Viewer"))
                yield return result;

            foreach (var result in CreateUnrestrictedTeam(lvsMigrationQueryExecutor, existingData, migrations.Are(MigrationType.JoinUnrestrictedLvsViewAndEditTeam), EditTeamName,
                         new[] { PermissionForLvsMigration.LibraryVariableSetView, PermissionForLvsMigration.LibraryVariableSetEdit }, "userroles-libraryvariablesetmanager", "Library Variable Set Manager"))
                yield return result;
        }

        IEnumerable<MigrationResult> CreateUnrestrictedTeam(ILvsMigrationQueryExecutor lvsMigrationQueryExecutor, ExistingData existingData, IReadOnlyCollection<RequiredMigration> migrations, string teamName,
            PermissionForLvsMigration[] permissions, string userRoleId, string userRoleName)
        {
            // With no migrations of this kind, nothing is inserted and no results are yielded.
            if (migrations.None())
                yield break;

            var team = CreateTeam(teamName);

            // Keeps the security groups each user shares with the teams their access came from.
            var securityGroups = new NamedReferenceItemCollection();
            // Each migration's user is intersected only with the teams named in that migration's
            // SourceTeamIds.
            securityGroups.AddRange(migrations.SelectMany(rm =>
                existingData.Teams.Where(t => rm.SourceTeamIds.Contains(t.Id!))
                    .SelectMany(st => rm.UserAccessEvaluator.User.IntersectingSecurityGroups(st))));

            AddUsers.ToTeam(team, securityGroups, migrations.Select(m => m.UserAccessEvaluator.User));

            // The team must be inserted before its scoped role, which references team.Id.
            lvsMigrationQueryExecutor.InsertTeam(team);
            yield return MigrationResult.TeamWasCreated(team);

            // The role is inserted only when no existing role has this id, so an existing role
            // with that id is reused as it stands. A new role cannot be deleted and grants no
            // system permissions.
            if (lvsMigrationQueryExecutor.QueryUserRole().All(ur => ur.Id != userRoleId))
            {
                lvsMigrationQueryExecutor.InsertUserRole(new UserRoleForLvsMigration(userRoleId, userRoleName,
                    new UserRoleForLvsMigration.UserRoleForLvsMigrationJson
                    {
                        Description = "",
                        GrantedSpacePermissions = permissions.ToList(),
                        GrantedSystemPermissions = new List<PermissionForLvsMigration>(),
                        CanBeDeleted = false
                    }));
            }

            // No scoping: the team's access reaches every environment of the space.
            lvsMigrationQueryExecutor.InsertScopedUserRole(new ScopedUserRoleForLvsMigration(team.SpaceId, userRoleId, null, null, null, null) { TeamId = team.Id });
            // Each team yields two results: one when the team is created and one when its scoped
            // role is.
            yield return MigrationResult.ScopedUserRoleCreated(team);
        }
    }
}
