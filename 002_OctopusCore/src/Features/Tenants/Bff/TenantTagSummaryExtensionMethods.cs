/*
 * Turns a tenant's tag ids into summaries ordered by the tag set's sort order, then by the tag's
 * own sort order. Ids missing from the dictionary are dropped, a null colour becomes an empty
 * string, and the result is built lazily.
 */
using Octopus.Core.Features.Tenants.Bff.MessageContracts;
using Octopus.Core.Model.Tenants;

namespace Octopus.Core.Features.Tenants.Bff;

public static class TenantTagSummaryExtensionMethods
{
    public static IEnumerable<TenantTagSummary> BuildOrderedTenantTags(this Tenant tenant, IReadOnlyDictionary<string, TagWithSet> tags)
    {
        return tenant.GetTenantTags()
            .Where(tagId => tags.ContainsKey(tagId))
            .Select(tagId => tags[tagId])
            .OrderBy(t => t.Set.SortOrder)
            .ThenBy(t => t.Tag.SortOrder)
            .Select(t => new TenantTagSummary
            {
                CanonicalId = t.Tag.CanonicalId,
                Name = t.Tag.Name,
                Color = t.Tag.Color ?? string.Empty
            });
    }
}
