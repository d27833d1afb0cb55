/*
 * Narrows a tenant query to tenants whose tag rules are satisfied, using a database function that
 * takes the tags as one string. One overload first turns canonical tag names into canonical ids
 * through the mapper.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence.Database.Functions;
using CalvaDor.MessageContracts.Features.TagSets;

namespace Octopus.Core.Features.Tags;

public static class TenantQueryableExtensionMethods
{
    public static IQueryable<Tenant> FilterTenantsByTags(this IQueryable<Tenant> queryable, ICanonicalTagNameMapper tagNameMapper, IReadOnlyCollection<string> tags)
    {
        var tagCannonicalIds = tags.Select(t => tagNameMapper.GetTagIdFromCanonicalTagName(t).ToTagCanonicalId()).ToArray();
        return FilterTenantsByTags(queryable, tagCannonicalIds);
    }

    public static IQueryable<Tenant> FilterTenantsByTags(this IQueryable<Tenant> queryable, IReadOnlyCollection<TagCanonicalId> tags)
    {
        // Ids are delimited by pipes at both ends as well as between them; for example, ids A and
        // B give "|A|B|".
        var tagString = $"|{string.Join("|", tags)}|";

        // The function's result set is used as a Contains subquery, so the filtering happens in
        // the query itself.
        return queryable
            .Where(e => TenantsWithTagRulesSatisfiedFunction.TenantsWithTagRulesSatisfied(tagString).Contains(e));
    }
}
