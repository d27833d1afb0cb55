/*
 * Decides, for every tenant, whether it matches a filter made of explicit tenant ids and canonical
 * tag names, and records a reason and any missing tags for each tenant. Tenants named by id start
 * out matched. Every other tenant is then checked against each tag set's group of tags. Finally,
 * if any tags were given, each tenant with no missing tags is marked matched. The order matters
 * because the last step reads the MissingTags filled in by the check before it.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Model.TagSets;
using Octopus.Core.Model.Tenants;
using Octopus.Core.RelationalStorage;
using Octopus.CoreUtilities.Extensions;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.MessageContracts.Features;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Features.Tags;

public class TenantTagMatcher
{
    private readonly ICanonicalTagNameMapper tagNameMapper;

    public TenantTagMatcher(ICanonicalTagNameMapper tagNameMapper)
    {
        this.tagNameMapper = tagNameMapper;
    }

    public Dictionary<TenantId, TagTestResult> MatchTenantsWithTags(TenantId[]? tenantIds, string[]? tags, IOctopusQueryExecutor queryExecutor)
    {
        var tenants = queryExecutor.Query<Tenant>().AsNoTracking().ToList();
        return MatchTenantsWithTags(tenantIds, tags, tenants);
    }

    public Dictionary<TenantId, TagTestResult> MatchTenantsWithTags(TenantId[]? tenantIds, string[]? tags, IReadOnlyList<Tenant> tenants)
    {
        using var activity = ActivitySources.Default.StartActivity("TenantTagMatcherMatchTenantsWithTags");
        activity?.SetTag("octopus.parameter.tenantIds.length", tenantIds?.Length);
        activity?.SetTag("octopus.parameter.tags.length", tags?.Length);
        activity?.SetTag("octopus.parameter.tenants.length", tenants.Count);
        // Null inputs become empty arrays, so the later steps need no null checks.
        tenantIds ??= [];
        tags ??= [];

        var result = GetInitialTenantMatches(tenantIds, tenants);

        CheckTenantForMissingTags(tags, tenants, result);
        FlagAsMatchedTenantsWithNoMissingTags(tags, result);

        activity?.SetTag("octopus.result.matched", result.Count(kvp => kvp.Value.IsMatched));
        activity?.SetTag("octopus.result.unmatched", result.Count(kvp => !kvp.Value.IsMatched));

        return result;
    }

    static Dictionary<TenantId, TagTestResult> GetInitialTenantMatches(TenantId[] tenantIds, IEnumerable<Tenant> allTenants)
    {
        // An unmatched tenant's reason is "Tenant Match" when ids were given and "No Filter
        // Provided" when none were; the tag steps can later overwrite it.
        var defaultMessage = tenantIds.Any() ? "Tenant Match" : "No Filter Provided";

        return allTenants.ToDictionary(
            tenant => tenant.Id.ToTenantId(),
            tenant =>
            {
                var matched = tenantIds.Contains(tenant.Id.ToTenantId());
                return new TagTestResult(matched)
                {
                    Reason = matched ? null : defaultMessage,
                    IsDisabled = tenant.IsDisabled
                };
            });
    }

    void CheckTenantForMissingTags(IEnumerable<string> tags, IEnumerable<Tenant> allTenants, IReadOnlyDictionary<TenantId, TagTestResult> result)
    {
        // Tags are grouped by tag set name. Within one set, a tenant needs any one of the tags;
        // across sets, it needs at least one tag from each set.
        var selectors = tags
            .Select(CanonicalTagName.FromFormattedName)
            .Select(t => new { CanonicalTag = t, TagId = tagNameMapper.GetTagIdFromCanonicalTagName(t.FormattedName) })
            .GroupBy(g => g.CanonicalTag.TagSetName);

        // Only tenants that were not already matched by id are checked.
        var tenantsMissingTags = allTenants.Where(t => !result[t.Id.ToTenantId()].IsMatched).ToList();

        foreach (var tagSetGroup in selectors)
        {
            var missingTagSelectors = tagSetGroup.Select(t => t.CanonicalTag.FormattedName).ToList();

            // Example: with Region/EU and Region/US, a tenant holding Region/US satisfies the
            // group, while a tenant holding neither gets both names added to MissingTags.
            foreach (var tenant in tenantsMissingTags.Where(tenant => !tagSetGroup.Any(s => tenant.GetTenantTags().Contains(s.TagId))))
            {
                result[tenant.Id.ToTenantId()].Reason = "Missing Tags";
                result[tenant.Id.ToTenantId()].MissingTags.AddRange(missingTagSelectors);
            }
        }
    }

    static void FlagAsMatchedTenantsWithNoMissingTags(IEnumerable<string> tags, Dictionary<TenantId, TagTestResult> result)
    {
        // With no tags, the id-only result stands; otherwise every tenant would be marked matched,
        // since none has missing tags.
        if (!tags.Any())
            return;

        // This covers tenants already matched by id and also any other tenant that satisfied every
        // tag set group.
        foreach (var tenant in result.Where(kvp => !kvp.Value.MissingTags.Any()))
        {
            tenant.Value.Reason = null;
            tenant.Value.IsMatched = true;
        }
    }
}
