/*
 * Returns the ids of projects whose tags satisfy a filter in which tags from the same tag set are
 * alternatives and tag sets must all be met. The database fetches only the requested tags' rows,
 * grouped per project, and the set logic then runs in memory.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence.Database;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.Projects;

public static class ProjectFilterExtensionMethods
{
    public static async Task<HashSet<string>> GetProjectIdsMatchingTags(this IOctopusDbContextProvider dbContextProvider,
        TagCanonicalId[] tags, CancellationToken cancellationToken = default)
    {
        var allTagIds = tags.Select(t => t.Value).ToArray();
        var tagsByTagSet = tags.GroupBy(t => t.TagSetId).ToArray();

        var dbContext = await dbContextProvider.GetAsync(cancellationToken);

        // With no tags, no rows match, so the result is an empty set, even though All over zero
        // tag sets would be true.
        var projectTags = await dbContext.Set<Project>().SelectMany(p => p.Tags)
            .AsNoTracking()
            .Where(x => allTagIds.Contains(x.TagId))
            .GroupBy(p => p.ProjectId)
            .Select(p => new { ProjectId = p.Key, TagIds = p.Select(pt => pt.TagId).ToList() })
            .ToListAsync(cancellationToken);

        // For example, A1 and A2 from set A plus B1 from set B match a project tagged A2 and B1,
        // but not one tagged only A1.
        var projectIdsMatchingTags = projectTags
            .Where(p => tagsByTagSet.All(tagSet => tagSet.Any(tag =>
                        p.TagIds.Contains(tag.Value))))
            .Select(x => x.ProjectId)
            .ToHashSet();

        return projectIdsMatchingTags;
    }

}
