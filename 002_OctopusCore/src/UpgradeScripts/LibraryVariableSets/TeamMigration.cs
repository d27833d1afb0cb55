/*
 * Carries out a planned access migration on teams in stages. First, mirror teams with cloned
 * scoped user roles are created or extended in this space. Next, roles on source teams with no
 * space are moved through CrossSpaceAdjustment. Finally, migrated users and groups are removed
 * from the source teams. Each stage returns the same object typed as another interface it
 * implements, and the stages append to one shared results list, which FinalMigrationResults
 * returns directly.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts;

namespace Octopus.Core.UpgradeScripts.LibraryVariableSets
{
    internal class TeamMigration : LvsMigration,
        ITeamMigrationHandleOtherSpacesFirst,
        ITeamMigrationOtherAccessIsPreserved,
        ITeamMigrationReadyForThisSpace,
        ITeamMigrationComplete
    {
        readonly ILvsMigrationQueryExecutor lvsMigrationQueryExecutor;
        readonly ExistingData spaceAccessData;
        readonly UserRolesMigration newlyCreatedUserRoles;
        readonly AccessMigration plannedAccessMigration;
        /// <summary>
        /// Source teams keyed by id. Each stage uses the first team object for a key, so all
        /// removals and updates for one id go to that object.
        /// </summary>
        readonly ILookup<string, TeamForLvsMigration> sourceTeams;
        readonly List<MigrationResult> migrationResults;

        TeamMigration(ILvsMigrationQueryExecutor lvsMigrationQueryExecutor, ExistingData spaceAccessData,
            UserRolesMigration newlyCreatedUserRoles, AccessMigration plannedAccessMigration)
        {
            this.lvsMigrationQueryExecutor = lvsMigrationQueryExecutor;
            this.spaceAccessData = spaceAccessData;
            this.newlyCreatedUserRoles = newlyCreatedUserRoles;
            this.plannedAccessMigration = plannedAccessMigration;

            migrationResults = new List<MigrationResult>();

            sourceTeams = plannedAccessMigration.Instances().ToLookup(x => x.SourceTeam.Id, x => x.SourceTeam);
        }

        public static ITeamMigrationHandleOtherSpacesFirst Setup(
            ILvsMigrationQueryExecutor lvsMigrationQueryExecutor,
            ExistingData spaceAccessData,
            UserRolesMigration newlyCreatedUserRoles,
            AccessMigration plannedAccessMigrations)
        {
            return new TeamMigration(lvsMigrationQueryExecutor, spaceAccessData, newlyCreatedUserRoles, plannedAccessMigrations);
        }

        public IReadOnlyCollection<MigrationResult> FinalMigrationResults() => migrationResults;

        public ITeamMigrationOtherAccessIsPreserved PreserveOtherTypesOfAccessInThisSpace()
        {
            var createdTeams = new List<TeamForLvsMigration>();

            foreach (var pam in plannedAccessMigration.Instances())
            {
                // Matching is by the LegacyName of the source team; SingleOrDefault throws if two
                // created teams carry that name.
                var matchingTeamFromClonesThusFar = createdTeams.SingleOrDefault(nt => nt.Name == LegacyName(pam.SourceTeam));

                if (matchingTeamFromClonesThusFar == null)
                {
                    // Only the first instance for a team name creates the team and clones its
                    // roles. Later instances add members and security groups and update the team,
                    // and they record no new result.
                    var newTeam = CreateMirrorTeamWithScopedUserRoles(pam);
                    createdTeams.Add(newTeam);

                    migrationResults.Add(MigrationResult.TeamWasCreated(newTeam));
                }
                else
                {
                    AddMembersAndSecurityGroupsToMirrorTeam(pam, matchingTeamFromClonesThusFar);
                }
            }

            return this;
        }

        public ITeamMigrationReadyForThisSpace PreserveAllAccessInOtherSpaces()
        {
            // Only source teams whose SpaceId is null are handed to CrossSpaceAdjustment, which
            // receives the shared migrationResults list.
            var distinctSourceTeams = sourceTeams.Select(x => x.First()).Where(s => s.SpaceId == null!);

            foreach (var sourceTeam in distinctSourceTeams)
            {
                var spaceRoleMover = CrossSpaceAdjustment.Setup(lvsMigrationQueryExecutor, 
                    spaceAccessData, migrationResults).LoadData(sourceTeam);
                
                spaceRoleMover.MoveScopedUserRolesToNewTeams();
            }

            return this;
        }

        public ITeamMigrationComplete RemoveUsersFromSourceTeamsInThisSpace()
        {
            foreach (var pam in plannedAccessMigration.Instances())
            {
                // Removal is by user id and by security group id, both taken from each planned
                // instance.
                RemoveUsers.FromTeam(sourceTeams[pam.SourceTeam.Id].First(), pam.ExternalSecurityGroups, pam.Members);
            }

            // Every distinct source team is recorded as modified and saved once, even when no
            // member was removed from it.
            foreach (var sourceTeamGroup in sourceTeams)
            {
                var sourceTeam = sourceTeamGroup.First();
                
                migrationResults.Add(MigrationResult.TeamModified(sourceTeam));
                lvsMigrationQueryExecutor.UpdateTeam(sourceTeam);
            }

            return this;
        }

        TeamForLvsMigration CreateMirrorTeamWithScopedUserRoles(AccessMigration.Instance accessMigration)
        {
            // The team is inserted before cloning, because CreateMirrorScopedUserRoles copies the
            // team's Id onto each role.
            var clonedTeam = CreateMirrorTeam(accessMigration);

            var scopedUserRoleMigration = ScopedUserRoleMigration.Setup(lvsMigrationQueryExecutor, spaceAccessData.UserRoles, newlyCreatedUserRoles);
            scopedUserRoleMigration.CreateMirrorScopedUserRoles(accessMigration.ScopedUserRolesToClone, clonedTeam);

            return clonedTeam;
        }

        void AddMembersAndSecurityGroupsToMirrorTeam(AccessMigration.Instance teamToBuild, TeamForLvsMigration newTeam)
        {
            // Merges this instance's members and groups into the already created team and saves it
            // straight away.
            lvsMigrationQueryExecutor.UpdateTeam(AddUsers.ToTeam(newTeam, teamToBuild.ExternalSecurityGroups, teamToBuild.Members));
        }

        TeamForLvsMigration CreateMirrorTeam(AccessMigration.Instance accessMigration)
        {
            var newTeam =
                new TeamForLvsMigration(accessMigration.SourceTeam.SpaceId, accessMigration.NewTeamName,
                        LegacyDescription("team", accessMigration.SourceTeam))
                    .AddMembers(accessMigration);
            lvsMigrationQueryExecutor.InsertTeam(newTeam);

            return newTeam;
        }

        static class RemoveUsers
        {
            public static void FromTeam(TeamForLvsMigration team, NamedReferenceItemCollection securityGroups, IEnumerable<UserForLvsMigration> users)
            {
                team.MemberUserIds.RemoveWhere(id => users.Select(m => m.Id).Contains(id));
                team.ExternalSecurityGroups.RemoveWhere(esg => securityGroups.Any(t => esg.Id == t.Id));
            }
        }
    }
}
