/*
 * Answers which teams manage each space. SpaceManagersTeamsQuery reads the scoped user-role rows
 * matching the space manager role, bypassing the caller's permissions, and groups team ids by
 * space id. SpaceManagerTeams wraps that query, and a second one for each space's generated space
 * manager team, in Lazy fields. Each query runs once, in its own transaction across all space
 * partitions, on first use. The results are then cached for the life of the instance, so later
 * changes are not seen through it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Nevermore;
using CalvaDor.MessageContracts;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Users;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;

namespace CalvaDor.Web.Mapping
{
    public static class SpaceManagersTeamsQuery
    {
        public static ILookup<string, string> Execute(IOctopusQueryExecutor transaction)
        {
            return transaction
                .AsUserWithAllPermissions() // Space manager teams may not be visible to the current user
                .Query<ScopedUserRole>()
                .Where("UserRoleId", UnarySqlOperand.Like, "userroles-spacemanager")
                .Stream()
                .ToLookup(r => r.SpaceId, r => r.TeamId);
        }
    }

    public class SpaceManagerTeams
    {
        readonly IOctopusRelationalStore relationalStore;
        /// <summary>
        /// Keyed by SpaceId and filled by LoadGeneratedSpaceManagerTeamsBySpaceId on first access.
        /// </summary>
        private readonly Lazy<IDictionary<string, Team>> autoSpaceManagersTeamLookup;
        private readonly Lazy<ILookup<string, string>> allSpaceManagerTeamsLookup;

        public SpaceManagerTeams(IOctopusRelationalStore relationalStore)
        {
            this.relationalStore = relationalStore;

            autoSpaceManagersTeamLookup = new Lazy<IDictionary<string, Team>>(LoadGeneratedSpaceManagerTeamsBySpaceId);

            allSpaceManagerTeamsLookup = new Lazy<ILookup<string, string>>(LoadAllSpaceManagerTeamIdsBySpaceId);
        }

        ILookup<string, string> LoadAllSpaceManagerTeamIdsBySpaceId()
        {
            using (var transaction = relationalStore.BeginTransaction(
                description: "SpaceManagerTeams.LoadAllSpaceManagerTeamIdsBySpaceId"))
            {
                // The permission bypass happens inside the query helper, so this method only
                // widens the space context to all partitions.
                return SpaceManagersTeamsQuery.Execute(transaction.ForSpaceContext(SpacePartitionsDefinition.AllPartitions()));
            }
        }

        IDictionary<string, Team> LoadGeneratedSpaceManagerTeamsBySpaceId()
        {
            using (var transaction = relationalStore.BeginTransaction(
                description: "SpaceManagerTeams.LoadGeneratedSpaceManagerTeamsBySpaceId"))
            {
                return transaction
                    .AsUserWithAllPermissions() // Space manager teams may not be visible to the current user
                    .ForSpaceContext(SpacePartitionsDefinition.AllPartitions())
                    .Query<Team>()
                    .Where(t => t.Id.StartsWith(Team.SpaceManagersTeamIdPrefix))
                    .ToDictionary(t => t.SpaceId);
            }
        }

        public ReferenceCollection GetAllSpaceManagerTeamIdsFor(Space space)
        {
            // Indexing an ILookup with an unknown space id gives an empty sequence, so a space
            // with no manager teams yields an empty collection, not an error.
            return new ReferenceCollection(allSpaceManagerTeamsLookup.Value[space.Id]);
        }

        public Team GetGeneratedSpaceManagerTeamFor(Space space)
        {
            // Unlike the lookup above, a missing generated team is an error, and the exception
            // carries the id that team would have had.
            if (!autoSpaceManagersTeamLookup.Value.TryGetValue(space.Id, out var team)) throw new ResourceNotFoundException(Team.SpaceManagersTeamIdFor(space.Id));
            return team;
        }
    }
}
