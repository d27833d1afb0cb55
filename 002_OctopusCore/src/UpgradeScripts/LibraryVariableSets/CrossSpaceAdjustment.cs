/*
 * Splits a team whose scoped user roles reach into spaces other than the current one. For each
 * such space it inserts a copy of the team, with the same members and external security groups,
 * and repoints that space's scoped user roles at the copy. Setup captures the executor, the
 * current space ID and a result list owned by the caller. LoadData must run before
 * MoveScopedUserRolesToNewTeams, because it fills the team, scoped role, space and flag fields
 * that start out unset. Each moved scoped role appends a ScopedUserRoleMoved entry to the shared
 * result list.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.UpgradeScripts.LibraryVariableSets;
using CalvaDor.MessageContracts.Features.Spaces;

namespace Octopus.Core.UpgradeScripts.LibraryVariableSets
{
    public class CrossSpaceAdjustment
    {
        private readonly ILvsMigrationQueryExecutor lvsMigrationQueryExecutor;
        private readonly SpaceId currentSpace;
        readonly List<MigrationResult> migrationResults;

        TeamForLvsMigration sourceTeam = null!;
        List<SpaceForLvsMigration> otherSpaces = null!;

        List<ScopedUserRoleForLvsMigration> allScopedUserRolesLinkedToThisTeam = null!;
        bool hasAccessDefinedInOtherSpaces;

        CrossSpaceAdjustment(ILvsMigrationQueryExecutor lvsMigrationQueryExecutor, SpaceId currentSpace, List<MigrationResult> migrationResults)
        {
            this.lvsMigrationQueryExecutor = lvsMigrationQueryExecutor;
            this.currentSpace = currentSpace;
            this.migrationResults = migrationResults;
        }
        
        public static CrossSpaceAdjustment Setup(ILvsMigrationQueryExecutor lvsMigrationQueryExecutor, ExistingData spaceAccessData, List<MigrationResult> migrationResults) => new(lvsMigrationQueryExecutor, spaceAccessData.SpaceId, migrationResults);

        public CrossSpaceAdjustment LoadData(TeamForLvsMigration st)
        {
            sourceTeam = st;
            LoadAssociatedScopedUserRoles();
            LoadOtherSpaces();

            return this;

            void LoadAssociatedScopedUserRoles()
            {
                // Queries scoped user roles through the executor rather than from an ExistingData
                // snapshot, and keeps those whose TeamId matches the source team.
                allScopedUserRolesLinkedToThisTeam = lvsMigrationQueryExecutor.QueryScopedUserRole()
                    .Where(sur => sur.TeamId == sourceTeam.Id)
                    .ToList();
            }

            void LoadOtherSpaces()
            {
                // Scoped roles with no SpaceId and those in the current space are excluded. For
                // example, roles in the current space, Spaces-2 and Spaces-2 again give the single
                // ID Spaces-2.
                var otherSpaceIds = allScopedUserRolesLinkedToThisTeam.Select(sur => sur.SpaceId)
                    .Where(spaceId => spaceId != null && spaceId != currentSpace)
                    .Distinct()
                    .ToList();

                otherSpaces = lvsMigrationQueryExecutor.QuerySpaces()
                    .Where(s => otherSpaceIds.Contains(s.Id)).ToList();

                // Set from the collected IDs, so it is true whenever any scoped role of the team
                // lies in a space other than the current one.
                hasAccessDefinedInOtherSpaces = otherSpaceIds.Any();
            }
        }
        
        public void MoveScopedUserRolesToNewTeams()
        {
            IEnumerable<ScopedUserRoleForLvsMigration> ScopedUserRolesInSpace(SpaceForLvsMigration space) => allScopedUserRolesLinkedToThisTeam.Where(sur => sur.SpaceId == space.Id);

            TeamForLvsMigration CreateCloneOfSourceTeamForThisSpace(SpaceForLvsMigration space)
            {
                var description = $"{LibraryVariableSetMigrations.CommonDescription("team")} - it was copied from {sourceTeam.Name}";
                // For example, source team Ops and space Staging give the name Ops for Staging.
                var newName = $"{sourceTeam.Name} for {space.Name}";
                
                var t = new TeamForLvsMigration(null, newName) { Description = description };
                // Members and security groups are appended from the source team's lists into the
                // new team's own lists.
                return AddUsers.ToTeam(t, sourceTeam.ExternalSecurityGroups, sourceTeam.MemberUserIds);
            }

            if (!hasAccessDefinedInOtherSpaces)
                return;

            foreach (var space in otherSpaces)
            {
                var newTeam = CreateCloneOfSourceTeamForThisSpace(space);
                // The SpaceId is set to the target space before insert.
                newTeam.SpaceId = space.Id;

                // The team is inserted before the scoped roles are updated, because each update
                // then points TeamId at newTeam.Id.
                lvsMigrationQueryExecutor.InsertTeam(newTeam);

                foreach (var originalSur in ScopedUserRolesInSpace(space))
                {
                    originalSur.TeamId = newTeam.Id;
                    originalSur.SpaceId = space.Id;
                    
                    lvsMigrationQueryExecutor.UpdateSur(originalSur);
                    // One result is recorded per moved scoped user role, so a space with two
                    // scoped roles adds two entries for the same team.
                    migrationResults.Add(MigrationResult.ScopedUserRoleMoved(newTeam, space));
                }
            }
        }
    }
}
