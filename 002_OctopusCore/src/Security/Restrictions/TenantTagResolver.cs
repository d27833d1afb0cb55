/*
 * Builds a map once from a tenant list, from each tag id to the ids of tenants carrying that tag,
 * then answers lookups from it.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Tenants;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Security.Restrictions;

public class TenantTagResolver
{
    readonly IDictionary<string, TenantId[]> tenantIdsByTagId;

    public TenantTagResolver(IReadOnlyList<Tenant> allTenants)
    {
        var tenantTagAssociations = allTenants
            .Where(t => !t.TenantTags.IsNullOrEmpty())
            .SelectMany(t => t.GetTenantTags().Select(tagId => new
            {
                TenantId = t.Id.ToTenantId(),
                TagId = tagId
            }))
            .ToLookup(pair => pair.TagId, pair => pair.TenantId);

        // Distinct drops repeated tenant ids. For example, tenants T1 with tags a and b and T2
        // with tag a give a → [T1, T2] and b → [T1].
        tenantIdsByTagId = tenantTagAssociations.ToDictionary(pair => pair.Key, pair => pair.Distinct().ToArray()!);
    }

    public TenantId[] Resolve(string tenantTagId)
    {
        // A tag that no tenant carries gives an empty array.
        return tenantIdsByTagId.TryGetValue(tenantTagId, out var ids)
            ? ids!
            : [];
    }
}
