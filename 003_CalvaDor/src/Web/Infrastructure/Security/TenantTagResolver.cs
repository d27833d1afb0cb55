/*
 * Maps each tenant tag Id to the Ids of tenants carrying it, built once from a tenant list. For
 * example, tenants T1 tagged a and b and T2 tagged a give a to T1 and T2, and b to T1.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Shared.Util;
using Octopus.Core.Model.Tenants;

namespace CalvaDor.Web.Infrastructure.Security
{
    public class TenantTagResolver
    {
        /// <summary>
        /// TenantTagName, TenantIds
        /// </summary>
        private readonly IDictionary<string, string[]> tenantIdsByTagId;

        public TenantTagResolver(IReadOnlyList<Tenant> allTenants)
        {
            var taggedTenants = allTenants.Where(t => !t.TenantTags.IsNullOrEmpty());
            var flattenedPairs = taggedTenants.SelectMany(t => t.TenantTags.Select(
                tagId => new {TenantId = t.Id, TagId = tagId}));
            var pairsByTagId = flattenedPairs.ToLookup(pair => pair.TagId, pair => pair.TenantId);

            // Distinct keeps a tenant that lists the same tag twice from appearing twice under
            // that tag.
            this.tenantIdsByTagId = pairsByTagId.ToDictionary(pair => pair.Key, pair => pair.Distinct().ToArray());
        }

        public string[] Resolve(string tenantTagId)
        {
            // An unknown tag resolves to an empty array rather than failing.
            if (!tenantIdsByTagId.TryGetValue(tenantTagId, out var tenantIds))
                return new string[0];
            return tenantIds;
        }
    }
}
