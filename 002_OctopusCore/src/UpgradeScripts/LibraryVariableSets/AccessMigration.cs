/*
 * Groups required access migrations by the team that grants them, so each source team gets one
 * Instance describing a replacement team: mirrored copies of the team's scoped user roles, cloned
 * user roles, and the users to add. Setup wraps an ExistingData snapshot. PlannedAccessMigrations
 * then walks the required migrations: the first time a team is seen it creates an Instance, and
 * after that it passes the evaluated user to AddMembers on the Instance it already has. Instances
 * are matched by NewTeamName, the prefixed and truncated source team name, and Instances returns
 * the accumulated list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.UpgradeScripts.LibraryVariableSets;
using Octopus.Data.Model;

namespace Octopus.Core.UpgradeScripts.LibraryVariableSets
{
    class AccessMigration
    {
        /// <summary>
        /// Snapshot of teams, scoped user roles and user roles that every Prepare call reads.
        /// Nothing here modifies it.
        /// </summary>
        readonly ExistingData spaceAccessData;

        AccessMigration(ExistingData spaceAccessData)
        {
            this.spaceAccessData = spaceAccessData;
            instances = new List<Instance>();
        }

        public static AccessMigration Setup(ExistingData spaceAccessData) => new AccessMigration(spaceAccessData);

        public IEnumerable<Instance> Instances() => instances;

        readonly List<Instance> instances;

        public AccessMigration PlannedAccessMigrations(IEnumerable<RequiredMigration> changesRequired)
        {
            foreach (var migrationResult in changesRequired)
            {
                // Finds the source team in the snapshot by the scoped user role's TeamId and
                // compares legacy names. Single throws if that team ID is absent or repeated in
                // the snapshot, and SingleOrDefault throws if two instances share the name.
                var knownMigrationOfThisTeam = instances.SingleOrDefault(t => t.NewTeamName == Instance.LegacyName(spaceAccessData.Teams, migrationResult));

                if (knownMigrationOfThisTeam is null)
                {
                    instances.Add(Prepare(spaceAccessData.Teams, spaceAccessData.ScopedUserRoles, spaceAccessData.UserRoles, migrationResult));
                }
                else //someone else initiated the migration of this team
                    knownMigrationOfThisTeam.AddMembers(knownMigrationOfThisTeam.SourceTeam, migrationResult.UserAccessEvaluator.User);
            }

            return this;
        }

        static Instance Prepare(List<TeamForLvsMigration> allTeams, List<ScopedUserRoleForLvsMigration> allScopedUserRoles, List<UserRoleForLvsMigration> allUserRoles, RequiredMigration migrationResult)
        {
            var allScopedUserRolesInternal = allScopedUserRoles;
            // Every scoped user role of the same team is mirrored, not only the one on this
            // migration, so a team with three scoped roles yields three mirrors.
            var scopedUserRolesToClone = allScopedUserRolesInternal.Where(s => s.TeamId == migrationResult.ScopedUserRole.TeamId).ToList();
            var userRoleIdsToClone = scopedUserRolesToClone.Select(s => s.UserRoleId);

            var allTeamsInternal = allTeams;
            var sourceTeam = allTeamsInternal.Single(t => t.Id == migrationResult.ScopedUserRole.TeamId);
            var newMirrorScopedUserRoles = scopedUserRolesToClone.Select(CreateNewMirrorScopedUserRole).ToList();

            var allUserRolesInternal = allUserRoles;
            // Filters the full role list rather than mapping IDs, so a user role referenced by
            // several scoped roles is cloned once. For example, scoped roles pointing at roles A,
            // A and B give two cloned roles.
            var newUserRoles = allUserRolesInternal
                .Where(ur => userRoleIdsToClone.Contains(ur.Id))
                .Select(UserRolesMigration.CloneRoleWithoutLvsPermissions)
                .ToList();

            return new Instance(newMirrorScopedUserRoles, sourceTeam, newUserRoles)
                .AddMembers(sourceTeam, migrationResult.UserAccessEvaluator.User);
        }

        /// <summary>
        /// The copy keeps the space, the user role, and the project, project group, environment and
        /// tenant scopes, but it is built without the source TeamId.
        /// </summary>
        static ScopedUserRoleForLvsMigration CreateNewMirrorScopedUserRole(ScopedUserRoleForLvsMigration src) => new(src.SpaceId, src.UserRoleId, src.ProjectIds, src.ProjectGroupIds, src.EnvironmentIds, src.TenantIds);

        public class Instance(List<ScopedUserRoleForLvsMigration> newScopedUserRoles, TeamForLvsMigration sourceTeam, List<UserRoleForLvsMigration> newUserRoles)
            : LvsMigration
        {
            public List<ScopedUserRoleForLvsMigration> ScopedUserRolesToClone { get; } = newScopedUserRoles;
            public List<UserForLvsMigration> Members { get; } = [];
            public NamedReferenceItemCollection ExternalSecurityGroups { get; } = new();

            public List<UserRoleForLvsMigration> RolesToClone { get; } = newUserRoles;
            public TeamForLvsMigration SourceTeam { get; } = sourceTeam;

            /// <summary>
            /// For example, a source team named Developers gives Library Variable Set Migration -
            /// Developers.
            /// </summary>
            public string NewTeamName => LegacyName(SourceTeam);

            public static string LegacyName(IEnumerable<TeamForLvsMigration> allTeams, RequiredMigration cr)
            {
                return LegacyName(allTeams.Single(t => t.Id == cr.ScopedUserRole.TeamId));
            }
        }
    }
}
