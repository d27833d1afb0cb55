/*
 * Builds a query that returns, for each project and channel pair, the release with the latest
 * Assembled value, optionally limited to the given projects.
 */
using System.Collections.Immutable;
using Microsoft.EntityFrameworkCore;
using Octopus.Core.Model.Lifecycles;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database.Functions.Relational;
using Octopus.Core.Persistence.Database.Functions.Relational.Queryable;
using Octopus.Data.Model;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Projects
{
    public static class ReleaseQueryGenerator
    {
        public static IQueryable<Release> GetLatestByProjectChannelQuery(this IReadOnlyDocumentStore<Release, ReleaseId> releaseDocumentStore, params string[] projectIds)
        {
            var releases = releaseDocumentStore.Query();

            // Row numbers restart for each ProjectId and ChannelId pair and count from the newest
            // Assembled, so row 1 is that pair's latest release.
            var latestReleaseToProjectForChannelIdQuery = releases
                        .Select(x => new { Release = x, RowNum = EF.Functions.RowNumber(x.ProjectId, x.ChannelId, EF.Functions.OrderByDescending(x.Assembled)) });
            // An empty array applies no project filter. Filtering before ranking keeps or drops
            // whole partitions, so the ranks are unchanged.
            if (projectIds.Any())
            {
                IEnumerable<ProjectId> projectIdTinyTypes = projectIds.Select(x => x.ToProjectId());
                latestReleaseToProjectForChannelIdQuery = latestReleaseToProjectForChannelIdQuery.Where(x => projectIdTinyTypes.Contains(x.Release.ProjectId));
            }

            // Wrapping this as a subquery lets the outer query filter on the row number, which SQL
            // cannot do at the level where the window is computed.
            var joined = latestReleaseToProjectForChannelIdQuery
                .AsSubQuery()
                .Where(x => x.RowNum == 1)
                .Select(x => x.Release)
                .OrderBy(x => x.Id);
            return joined;
        }
    }
}
