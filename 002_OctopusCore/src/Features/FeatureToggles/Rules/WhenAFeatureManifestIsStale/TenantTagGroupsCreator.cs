/*
 * Builds a map from tenant id to the tenant tags that the given feature toggles reference. It
 * first gathers every tag canonical id used in any environment's included or excluded tag lists.
 * It then queries only tenants carrying at least one of those tags and keeps just the referenced
 * tags on each. When no toggle references a tag, an empty map is returned without querying the
 * store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Model.FeatureToggles;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;

namespace Octopus.Core.Features.FeatureToggles.Rules.WhenAFeatureManifestIsStale;

public class TenantTagGroupsCreator : IOctoToggleTenantTagGroupsCreator
{
    private readonly IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore;

    public TenantTagGroupsCreator(IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore)
    {
        this.tenantDocumentStore = tenantDocumentStore;
    }

    public async Task<Dictionary<string, string[]>> CreateTenantTagGroups(IReadOnlyList<FeatureToggle> featureToggles, CancellationToken cancellationToken)
    {
        // Extract all tenant tag canonical IDs referenced by any environment's TenantTags or ExcludedTenantTags
        var referencedTagIds = GetReferencedTagIds(featureToggles);
        if (referencedTagIds.Count == 0)
        {
            return [];
        }

        // The tag filter is part of the store query, so tenants with none of the referenced tags
        // are not loaded.
        var tenants = await tenantDocumentStore.Query()
            .Where(t => t.TenantTags.Any(tt => referencedTagIds.Contains(tt.TagId)))
            .ToListAsync(cancellationToken);

        // Example: toggles reference tags A and B; a tenant tagged A and C maps to [A], and a
        // tenant tagged only C was never loaded.
        return tenants.ToDictionary(t => t.Id, t => t.GetTenantTags().Where(tag => referencedTagIds.Contains(tag)).ToArray());
    }

    private static HashSet<string> GetReferencedTagIds(IReadOnlyList<FeatureToggle> featureToggles)
    {
        return featureToggles
            .SelectMany(f => f.Environments)
            .SelectMany(e => e.TenantTags.Concat(e.ExcludedTenantTags))
            .Select(t => t.TagCanonicalId.Value)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
    }
}
