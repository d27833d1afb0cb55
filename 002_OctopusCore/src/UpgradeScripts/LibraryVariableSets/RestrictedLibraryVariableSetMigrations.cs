/*
 * Creates environment-scoped teams for users whose library variable set access must stay limited
 * to certain environments. Migrate handles view-only decisions first and view-and-edit decisions
 * second. For each pass, users are grouped by identical environment sets, and each group gets a
 * numbered team plus a scoped user role. That scoped user role links the team to a shared,
 * fixed-Id user role and the group's environments. All work is lazy, so nothing is inserted until
 * the results are enumerated.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;

namespace Octopus.Core.UpgradeScripts.LibraryVariableSets
{
    public class RestrictedLibraryVariableSetMigrations : LibraryVariableSetMigrations
    {
        public const string ViewTeamName = "Octopus Created - Restricted LibraryVariableSet View Team";
        public const string EditTeamName = "Octopus Created - Restricted LibraryVariableSet View & Edit Team";

        public RestrictedLibraryVariableSetMigrations(SpaceForLvsMigration space) : base(space)
        {

        }

        public IEnumerable<MigrationResult> Migrate(ILvsMigrationQueryExecutor lvsMigrationQueryExecutor, ExistingData existingData, IReadOnlyCollection<RequiredMigration> migrations)
        {
            foreach (var result in CreateRestrictedTeam(lvsMigrationQueryExecutor, existingData, migrations.Are(MigrationType.JoinRestrictedLvsViewTeam), ViewTeamName, MigrationType.JoinRestrictedLvsViewTeam))
            {
                yield return result;
            }

            foreach (var result in CreateRestrictedTeam(lvsMigrationQueryExecutor, existingData, migrations.Are(MigrationType.JoinRestrictedLvsViewAndEditTeam), EditTeamName, MigrationType.JoinRestrictedLvsViewAndEditTeam))
            {
                yield return result;
            }
        }

        IEnumerable<MigrationResult> CreateRestrictedTeam(ILvsMigrationQueryExecutor lvsMigrationQueryExecutor, ExistingData existingData, IReadOnlyCollection<RequiredMigration> migrations, string teamName, MigrationType type)
        {
            // With no decisions of this kind, nothing is queried or inserted.
            return migrations.None() ? new List<MigrationResult>() : CreateRestrictedTeams(lvsMigrationQueryExecutor, existingData, migrations, teamName, type);
        }

        IEnumerable<MigrationResult> CreateRestrictedTeams(ILvsMigrationQueryExecutor lvsMigrationQueryExecutor, ExistingData existingData, IReadOnlyCollection<RequiredMigration> migrations, string teamName, MigrationType type)
        {
            // in this set up we have user->environments the user was scoped on for LVS.
            // envs { A, A}. envs {B, B} Envs {A,B}, Envs{A} as all unique sets we need a team for.
            var restrictedTeamMembersAndEnvironments = migrations.SelectUserAndEnvironmentPairs();
            // The set comparer matches by content, not order or reference. Example: users scoped
            // to {A}, {A,B}, {B,A} and {A} give two unique sets, {A} and {A,B}, and so two teams
            // named '... - 1' and '... - 2'.
            var uniqueSets = restrictedTeamMembersAndEnvironments.Select(x => x.Environment).Distinct(HashSet<string>.CreateSetComparer()).ToArray();
            var index = 1;

            foreach (var uniqueSet in uniqueSets)
            {
                // SetEquals requires an exact match, so a user scoped to {A,B} is not added to the
                // {A} team.
                var matchingUsers = restrictedTeamMembersAndEnvironments.Where(e => e.Environment.SetEquals(uniqueSet)).Select(x => x.User.Id).ToList();

                var team = CreateTeam($"{teamName} - {index}");

                var combinedLisOfSecurityGroups = new NamedReferenceItemCollection();

                // For each grouped user's decision, finds that decision's source teams in the
                // existing data and gathers what IntersectingSecurityGroups returns for the user
                // and each of those teams.
                var distinctUserSecurityGroups = migrations.Where(mrU => matchingUsers.Contains(mrU.UserAccessEvaluator.User.Id))
                    .SelectMany(rm =>
                            existingData.Teams.Where(t => rm.SourceTeamIds.Contains(t.Id))
                                .SelectMany(st => rm.UserAccessEvaluator.User.IntersectingSecurityGroups(st)));

                combinedLisOfSecurityGroups.AddRange(distinctUserSecurityGroups);

                var users = migrations.Where(mr => matchingUsers.Contains(mr.UserAccessEvaluator.User.Id)).Select(x => x.UserAccessEvaluator.User);
                AddUsers.ToTeam(team, combinedLisOfSecurityGroups, users);

                // The team is inserted before the scoped user role below, which references
                // team.Id.
                lvsMigrationQueryExecutor.InsertTeam(team);

                index++;

                // Because this is an iterator, code after this yield runs only when the caller
                // asks for the next result; a caller that stops here leaves the team without its
                // scoped user role.
                yield return MigrationResult.TeamWasCreated(team);

                // Called once per team; after the first call the role exists, so later groups
                // reuse it instead of inserting another.
                var lvsUserRole = GetOrCreateSuitableLvsUserRole(lvsMigrationQueryExecutor, type);
                lvsMigrationQueryExecutor.InsertScopedUserRole(new ScopedUserRoleForLvsMigration(team.SpaceId, lvsUserRole, null, null, new ReferenceCollection(uniqueSet), null) { TeamId = team.Id });

                yield return MigrationResult.ScopedUserRoleCreated(team);
            }
        }

        /// <summary>
        /// Returns the fixed Id of the shared user role for the given kind, inserting the role
        /// first when needed. The local functions capture permissionsToUse and userRoleName, so
        /// each case must fill both before calling GetOrCreate. Any other kind throws.
        /// </summary>
        string GetOrCreateSuitableLvsUserRole(ILvsMigrationQueryExecutor lvsMigrationQueryExecutor, MigrationType type)
        {
            var permissionsToUse = new List<PermissionForLvsMigration>();
            var userRoleName = "Library Variable Set ";

            string GetOrCreate(string id)
            {
                // Checks existing roles by Id only, so a role that already has this Id is reused
                // as it is.
                if (lvsMigrationQueryExecutor.QueryUserRole().ToList().All(ur => ur.Id != id))
                {
                    CreateUserRole(id);
                }

                return id;
            }

            void CreateUserRole(string id)
            {
                lvsMigrationQueryExecutor.InsertUserRole(new UserRoleForLvsMigration(
                    id,
                    userRoleName,
                    new UserRoleForLvsMigration.UserRoleForLvsMigrationJson
                    {
                        Description = "",
                        GrantedSpacePermissions = permissionsToUse,
                        GrantedSystemPermissions = new List<PermissionForLvsMigration>(),
                        CanBeDeleted = false
                    }));
            }

            switch (type)
            {
                case MigrationType.JoinRestrictedLvsViewTeam:
                    // Must have the presiding LVS View userRole
                    permissionsToUse.Add(PermissionForLvsMigration.LibraryVariableSetView);
                    userRoleName += "Viewer";
                    return GetOrCreate("userroles-libraryvariablesetviewer");

                case MigrationType.JoinRestrictedLvsViewAndEditTeam:
                    // Must have the presiding LVS View userRole
                    permissionsToUse.Add(PermissionForLvsMigration.LibraryVariableSetView);
                    // Must have the presiding LVS Manger userRole
                    permissionsToUse.Add(PermissionForLvsMigration.LibraryVariableSetEdit);
                    userRoleName += "Manager";
                    return GetOrCreate("userroles-libraryvariablesetmanager");
            }

            // we got something we are not expecting to cope with. Must bail with an exception at this point.
            throw new NotSupportedException("LVS Migration type not supported in this migrator. This is only for restricted configurations");
        }
    }
}
