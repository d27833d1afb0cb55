/*
 * Maps spaces to space resources and gives each space two lists: the user IDs in its space
 * managers team and the IDs of teams that hold the space manager role in it. The spaces cache is
 * filled first. Two store queries then run once for the whole batch with scoping switched off, and
 * their results are grouped by space ID into lookups. Each space is mapped in input order with its
 * two lists, and the single-space path goes through the batch path.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using static Microsoft.EntityFrameworkCore.RelationalQueryableExtensions;
using Octopus.Core.Features.Spaces.Mapping;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Users;

namespace Octopus.Core.Mapping.Mappings.SpaceMappings
{
    public class CreateSpaceResourceFromSpace : ICreateSpaceResourceFromSpace
    {
        readonly IReadOnlyDocumentStore<TeamReadModel, string> teamDocumentStore;
        readonly IDocumentStore<ScopedUserRole, string> scopedUserRoleStore;
        readonly ISpacesCache spacesCache;

        public CreateSpaceResourceFromSpace(IReadOnlyDocumentStore<TeamReadModel, string> teamDocumentStore,
            IDocumentStore<ScopedUserRole, string> scopedUserRoleStore,
            ISpacesCache spacesCache)
        {
            this.teamDocumentStore = teamDocumentStore;
            this.scopedUserRoleStore = scopedUserRoleStore;
            this.spacesCache = spacesCache;
        }

        /// <summary>
        /// Wraps the one space in an array and unwraps the one result, so both entry points run the
        /// same queries.
        /// </summary>
        public async Task<SpaceResource> Create(Space source, CancellationToken cancellationToken)
        {
            return (await CreateMany(new[] { source }, cancellationToken)).Single();
        }

        public async Task<SpaceResource[]> CreateMany(IReadOnlyCollection<Space> spaces, CancellationToken cancellationToken)
        {
            // Awaited before any query or mapping runs, so the cache is filled by the time the
            // spaces are mapped.
            await spacesCache.Populate(cancellationToken);

            // Builds the expected space managers team ID for each input space. The query below
            // keeps only teams whose ID is in this set and flattens them into (space, user) pairs.
            var spaceManagersTeamIds = spaces.Select(s => Team.SpaceManagersTeamIdFor(s.Id.ToSpaceId()));
            var spaceManagerTeamMembersLookup = await teamDocumentStore.WithoutScoping("We want the complete list of space managers for the space(s) we're mapping no matter what")
                .Query()
                .Where(team => spaceManagersTeamIds.Contains(team.Id))
                .SelectMany(team => team.TeamMembers.Select(teamMember => new
                {
                    team.SpaceId,
                    teamMember.UserId
                }))
                .AsAsyncEnumerable(cancellationToken)
                .ToLookupAsync(pair => pair.SpaceId,
                    pair => pair.UserId,
                    cancellationToken: cancellationToken);

            var spaceIds = spaces.Select(s => s.Id.ToSpaceId());
            // Keeps role assignments that match the space manager role ID and any of the input
            // space IDs, and takes only the team that each assignment grants the role to.
            var spaceManagerTeamsLookup = await scopedUserRoleStore.WithoutScoping("We want the complete list of space manager teams for the space(s) we're mapping no matter what")
                .Query()
                .AsSingleQuery() // We're using a query which filters to only the spaces we're interested in. We don't want to perform a cartesian join.
                .Where(scopedUserRole => spaceIds.Contains(scopedUserRole.SpaceId) && scopedUserRole.UserRoleId == "userroles-spacemanager")
                .Select(r => new
                {
                    r.SpaceId, r.TeamId
                })
                .AsAsyncEnumerable(cancellationToken)
                .ToLookupAsync(r => r.SpaceId,
                    r => r.TeamId,
                    cancellationToken: cancellationToken);

            return spaces.Select(space =>
            {
                // Indexing a lookup with a space that had no rows gives an empty sequence, so a
                // space without managers gets empty lists instead of an error.
                var spaceManagersTeamMembers = spaceManagerTeamMembersLookup[space.Id.ToSpaceId()]
                    .ToReadOnlyList();

                var spaceManagersTeamIds = spaceManagerTeamsLookup[space.Id.ToSpaceId()]
                    .ToReadOnlyList();

                return space.ToSpaceResource(spaceManagersTeamMembers, spaceManagersTeamIds);
            }).ToArray();
        }
    }
}
