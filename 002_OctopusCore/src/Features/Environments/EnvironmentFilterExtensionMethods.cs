using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.Environments;
using Octopus.Core.Persistence.Database;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.Environments
{
    /// <summary>
    /// Finds environments by tag: a tag set is satisfied when any of its requested tags is present,
    /// and every requested tag set must be satisfied.
    /// </summary>
    public static class EnvironmentFilterExtensionMethods
    {
        public static async Task<HashSet<string>> GetEnvironmentIdsMatchingTags(this IOctopusDbContextProvider dbContextProvider, TagCanonicalId[] tags, CancellationToken cancellationToken = default)
        {
            var context = await dbContextProvider.GetAsync(cancellationToken);
            // Grouping by tag set gives OR within a set and AND across sets. With no tags, the
            // query matches nothing and the result is empty.
            var tagsByTagSet = tags.GroupBy(t => t.TagSetId).ToArray();
            var allTagIds = tags.Select(t => t.Value).ToArray();

            // The database only narrows rows to the requested tags; the per-set check runs in
            // memory after loading, because it needs each environment's full tag list.
            return (await context.Set<DeploymentEnvironmentBase>().SelectMany(environment => environment.Tags)
                    .Where(mapping => allTagIds.Contains(mapping.TagId))
                    .GroupBy(mapping => mapping.EnvironmentId)
                    .Select(group => new
                    {
                        EnvironmentId = group.Key,
                        TagIds = group.Select(mapping => mapping.TagId).ToList()
                    }).ToListAsync(cancellationToken))
                .Where(e => tagsByTagSet.All(tagSet => tagSet.Any(tag => e.TagIds.Contains(tag.Value))))
                .Select(e => e.EnvironmentId)
                .ToHashSet();
        }
    }
}
