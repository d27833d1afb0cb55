/*
 * Counts deployment targets per tenant and per tag, both overall and per environment, for the
 * tenants the caller passes in. The constructor tests every target against each tenant's tag rules
 * in parallel. This yields (tenant, environment, target) entries, which are grouped into four
 * dictionaries. The dictionaries are filled once, and the getters only read them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Octopus.Core.Features.Environments.MessageContracts;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Tenants;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using Octopus.Core.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Environments;

public class DeploymentTargetByTenantAndTagCounter
{
    /// <summary>
    /// Environment id to (tenant id to target count). Inner dictionaries only get keys whose group
    /// produced a count, and environments with no matching entries have no key at all.
    /// </summary>
    readonly Dictionary<DeploymentEnvironmentId, Dictionary<string, int>> tenantCountPerEnvironment;
    readonly Dictionary<DeploymentEnvironmentId, Dictionary<string, int>> tagCountPerEnvironment;
    /// <summary>
    /// Seeded with 0 for every visible tenant, so tenants matched by no target still appear with 0.
    /// </summary>
    readonly Dictionary<string, int> targetCountPerTenant;
    readonly Dictionary<string, int> targetCountPerTag;

    public DeploymentTargetByTenantAndTagCounter(IReadOnlyList<Tenant> tenantsThisUserCanSee,
        IReadOnlyList<TagSet> allTagSets,
        IReadOnlyList<DeploymentTarget> targetsToCount,
        TagTesterFactory tagTesterFactory)
    {
        // ToHashSet drops tag ids repeated across tag sets before ToDictionary, which would throw
        // on a duplicate key.
        var tagSetCounts = allTagSets.SelectMany(s => s.Tags)
            .Select(t => t.Id).ToHashSet()
            .ToDictionary(
                t => t, _ => 0
            );
        // ToDictionary throws if the tenant list holds the same id twice.
        var tenantCounts = tenantsThisUserCanSee.ToDictionary(
            t => t.Id, _ => 0
        );

        tenantCountPerEnvironment = new Dictionary<DeploymentEnvironmentId, Dictionary<string, int>>();
        tagCountPerEnvironment = new Dictionary<DeploymentEnvironmentId, Dictionary<string, int>>();
        targetCountPerTenant = new Dictionary<string, int>(tenantCounts);
        targetCountPerTag = new Dictionary<string, int>(tagSetCounts);

        // Materialised once because it is grouped twice here and expanded again into the tag
        // matrix.
        var tenantMatrix = GetMatrixByTenant(targetsToCount, tenantsThisUserCanSee, tagTesterFactory).ToArray();

        // group by tenant and get count of target Ids for overall tenant counts
        foreach (var group in tenantMatrix.GroupBy(item => item.Tenant.Id, item => item.TargetId))
        {
            // A target linked to several environments contributes one entry per environment to
            // this group.
            targetCountPerTenant[group.Key] = group.ToReferenceCollection().Count;
        }

        // group by environment and tenant and get count of target Ids for environment tenant counts
        foreach (var group in tenantMatrix.GroupBy(item => item.EnvironmentId, item => (item.Tenant.Id, item.TargetId)))
        {
            // Example: target T1 in E1 and E2, matched by tenant A, gives entries (A,E1,T1) and
            // (A,E2,T1), so E1 gets {A:1} and E2 gets {A:1}.
            var dict = new Dictionary<string, int>();
            tenantCountPerEnvironment.Add(group.Key, dict);
            foreach (var subGroup in group.GroupBy(item => item.Id, item => item.TargetId))
            {
                var count = subGroup.ToReferenceCollection().Count;
                if (count > 0)
                {
                    dict[subGroup.Key] = count;
                }
            }
        }

        // Because a target could belong to multiple tenants we need to remove any duplicates
        var tagMatrix = tenantMatrix
            .SelectMany(
                item => item.Tenant.GetTenantTags(),
                static (item, tag) => (TagId: tag, item.EnvironmentId, item.TargetId)
            )
            .ToArray();

        // group by tag set and get count of target Ids for overall tag counts
        foreach (var group in tagMatrix.GroupBy(item => item.TagId, item => item.TargetId))
        {
            // Tag ids come from each matched tenant's own tags, not from the target. The indexer
            // adds a tag id that was not among the seeded tag sets instead of throwing.
            targetCountPerTag[group.Key] = group.ToReferenceCollection().Count;
        }

        // group by environment and tag and get count of target Ids for environment tag counts
        foreach (var group in tagMatrix.GroupBy(item => item.EnvironmentId, item => (item.TagId, item.TargetId)))
        {
            var dict = new Dictionary<string, int>();
            tagCountPerEnvironment.Add(group.Key, dict);
            // Same shape as the tenant-per-environment grouping, keyed by tag id.
            foreach (var subGroup in group.GroupBy(item => item.TagId, item => item.TargetId))
            {
                var count = subGroup.ToReferenceCollection().Count;
                if (count > 0)
                {
                    dict[subGroup.Key] = count;
                }
            }
        }
    }

    /// <summary>
    /// Converts each target's tenant tags once up front, then builds entries per tenant in
    /// parallel. Each iteration writes only its own slot, so no locking is needed, and the result
    /// keeps the tenant list's order. For three tenants there are three slots, flattened at the
    /// end.
    /// </summary>
    static IEnumerable<TenantMatrixEntry> GetMatrixByTenant(
        IReadOnlyList<DeploymentTarget> targetsToCount,
        IReadOnlyList<Tenant> tenantsThisUserCanSee,
        TagTesterFactory tagTesterFactory)
    {
        var targetsToCountWithTenantTags = targetsToCount
            .Select(t => new
                TenantWithReferences(
                    t.Id,
                    t.TenantIds,
                    t.TenantTags.Select(tenantTag => tenantTag.ToTagCanonicalIdOrName()).ToReferenceCollection(),
                    t.EnvironmentIds))
            .ToArray();

        var entriesByTenant = new TenantMatrixEntry[tenantsThisUserCanSee.Count][];

        Parallel.For(0,
            tenantsThisUserCanSee.Count,
            index =>
            {
                var tenant = tenantsThisUserCanSee[index];
                var entries = BuildMatrixForSingleTenant(tagTesterFactory, tenant, targetsToCountWithTenantTags).ToArray();
                entriesByTenant[index] = entries;
            });

        return entriesByTenant.SelectMany(entries => entries);
    }

    static IEnumerable<TenantMatrixEntry> BuildMatrixForSingleTenant(TagTesterFactory tagTesterFactory, Tenant tenant, TenantWithReferences[] targets)
    {
        // The tester is built for this one tenant, so a passing target is attributed only to it.
        var tester = tagTesterFactory.TenantTagTesterFor(new[] { TenantMapper.Map(tenant) });
        foreach (var target in targets)
        {
            if (tester.AreRulesSatisfied(
                    target.TenantIds,
                    target.TenantTags,
                    true))
            {
                // A matching target yields one entry per environment it belongs to, and none if it
                // has no environments.
                foreach (var environmentId in target.EnvironmentIds)
                {
                    yield return new TenantMatrixEntry(tenant, environmentId, target.Id);
                }
            }
        }
    }

    /// <summary>
    /// Returns the internal dictionary itself, so changes made by a caller are seen by later calls.
    /// </summary>
    public Dictionary<string, int> GetOverallTenantCount()
    {
        return targetCountPerTenant;
    }

    public Dictionary<string, int> GetEnvironmentTagCount(DeploymentEnvironmentId environmentId)
    {
        // An unknown environment gets a new empty dictionary on each call, not a shared one.
        return tagCountPerEnvironment.TryGetValue(environmentId, out var environment) ? environment : new Dictionary<string, int>();
    }

    public Dictionary<string, int> GetEnvironmentTenantCount(DeploymentEnvironmentId environmentId)
    {
        return tenantCountPerEnvironment.TryGetValue(environmentId, out var environment) ? environment : new Dictionary<string, int>();
    }

    public Dictionary<string, int> GetOverallTagCount()
    {
        return targetCountPerTag;
    }

    // context: many-to-many relationships between tenants, environments and tag sets (via deployment targets)
    class TenantWithReferences
    {
        /// <summary>
        /// A per-target snapshot holding tags already converted to canonical ids or names, shared
        /// read-only by all parallel tenant iterations.
        /// </summary>
        public TenantWithReferences(
            string id,
            ReferenceCollection<TenantId> tenantIds,
            ReferenceCollection<TagCanonicalIdOrName> tenantTags,
            ReferenceCollection<DeploymentEnvironmentId> environmentIds)
        {
            Id = id;
            TenantIds = tenantIds;
            TenantTags = tenantTags;
            EnvironmentIds = environmentIds;
        }

        public string Id { get; }
        public ReferenceCollection<TenantId> TenantIds { get; }
        public ReferenceCollection<TagCanonicalIdOrName> TenantTags { get; }
        public ReferenceCollection<DeploymentEnvironmentId> EnvironmentIds { get; }
    }

    // context: many-to-one relationship from targets to tenants
    class TenantMatrixEntry
    {
        /// <summary>
        /// One match of a tenant to a target in a single environment; the unit every count groups
        /// over.
        /// </summary>
        public TenantMatrixEntry(Tenant tenant, DeploymentEnvironmentId environmentId, string targetId)
        {
            Tenant = tenant;
            EnvironmentId = environmentId;
            TargetId = targetId;
        }

        public Tenant Tenant { get; }
        public DeploymentEnvironmentId EnvironmentId { get; }
        public string TargetId { get; }
    }
}
