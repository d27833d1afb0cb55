/*
 * Helpers for narrowing sets of deployment environments. One helper asks the database which
 * environment IDs carry a required combination of tags. The others filter in-memory sequences by
 * ID or by environment type. The generic Filter helper applies a filter delegate only when there
 * are values to filter by.
 */
using System;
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
    public static class EnvironmentFilterExtensionMethods
    {
        /// <summary>
        /// An environment matches when it has at least one tag from each tag set in the request.
        /// For example, with tags A1 and A2 from set A and B1 from set B, an environment tagged A2
        /// and B1 matches, but one tagged only A1 does not.
        /// </summary>
        public static async Task<HashSet<string>> GetEnvironmentIdsMatchingTags(this IOctopusDbContextProvider dbContextProvider, TagCanonicalId[] tags, CancellationToken cancellationToken = default)
        {
            var context = await dbContextProvider.GetAsync(cancellationToken);
            // Grouping by tag set gives the AND-across-sets, OR-within-a-set rule that is applied
            // after the query.
            var tagsByTagSet = tags.GroupBy(t => t.TagSetId).ToArray();
            // The database only narrows by tag IDs, so an empty tags array matches no mappings and
            // the method returns an empty set.
            var allTagIds = tags.Select(t => t.Value).ToArray();

            // The grouped rows are loaded with ToListAsync first, and the per-tag-set check then
            // runs in memory over each environment's list of matching tag IDs.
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

        /// <summary>
        /// Applies the filter only when there is something to filter by: an empty or missing list
        /// leaves the items as they are.
        /// </summary>
        public static IEnumerable<T> Filter<T, TValue>(this IEnumerable<T> items, IReadOnlyCollection<TValue>? values, Func<IEnumerable<T>, IReadOnlyCollection<TValue>, IEnumerable<T>> filter)
        {
            return values == null || values.Count == 0 ? items : filter(items, values);
        }

        /// <summary>
        /// Not an extension method; its signature fits the filter delegate that Filter accepts,
        /// with string IDs as the values.
        /// </summary>
        public static IEnumerable<DeploymentEnvironmentBase> FilterByIds(IEnumerable<DeploymentEnvironmentBase> environments, IReadOnlyCollection<string> ids)
        {
            return environments.Where(e => ids.Contains(e.Id));
        }

        /// <summary>
        /// Keeps the environments of the given types; no types means every type.
        /// </summary>
        public static IEnumerable<DeploymentEnvironmentBase> FilterByTagTypes(this IEnumerable<DeploymentEnvironmentBase> environments, EnvironmentType[]? types)
        {
            if (types == null || types.Length == 0)
                return environments;

            // The environment's Type is compared to each requested type's Value as text, ignoring
            // case.
            return environments.Where(e => types.Any(t => string.Equals(t.Value, e.Type.ToString(), StringComparison.OrdinalIgnoreCase)));
        }
    }
}
