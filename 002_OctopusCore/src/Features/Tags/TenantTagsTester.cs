using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Model.Tenants;
using Octopus.Variables;

namespace Octopus.Core.Features.Tags;

/// <summary>
/// Tests tenant ids and tag rules against the tenants a deployment is for. Every tenant must
/// pass: by being listed by id, or by carrying tags that satisfy the rules.
/// </summary>
public class TenantTagsTester : ITenantTagTester
{
    readonly IReadOnlyList<(TenantTags Tenant, TagTester Tags)> tenants;

    public TenantTagsTester(IReadOnlyList<(TenantTags Tenant, TagTester Tags)> tenants)
    {
        this.tenants = tenants;
    }

    public bool HasTenant => tenants.Count > 0;

    /// <summary>
    /// With no ids and no tags the rules pass, unless a tenant is required and one is present.
    /// Otherwise there must be a tenant, and each tenant passes by id or by its tags.
    /// </summary>
    public bool AreRulesSatisfied(IEnumerable<TenantId> tenantIds, IEnumerable<TagCanonicalIdOrName> tenantTags, bool tenantRequired = false)
    {
        var ids = tenantIds.ToHashSet();
        var tagRules = tenantTags.Select(t => t.Value).ToArray();
        if (ids.Count == 0 && tagRules.Length == 0)
            return !tenantRequired || !HasTenant;

        return HasTenant && tenants.All(t => ids.Contains(t.Tenant.Id) || (tagRules.Length > 0 && t.Tags.AreRulesSatisfied(tagRules)));
    }

    /// <summary>
    /// Tag rules alone: with no rules the answer is <paramref name="matchWhenNoRulesExist"/>;
    /// otherwise there must be a tenant, and every tenant's tags must satisfy the rules.
    /// </summary>
    public bool AreRulesSatisfied(IEnumerable<TagCanonicalIdOrName> tenantTags, bool matchWhenNoRulesExist = false)
    {
        var tagRules = tenantTags.Select(t => t.Value).ToArray();
        if (tagRules.Length == 0)
            return matchWhenNoRulesExist;

        return HasTenant && tenants.All(t => t.Tags.AreRulesSatisfied(tagRules));
    }
}

public static class TenantTagTesterFactoryExtensionMethods
{
    /// <summary>
    /// A tester for these tenants; null entries (an untenanted deployment mapped from no tenant)
    /// are left out.
    /// </summary>
    public static ITenantTagTester TenantTagTesterFor(this BaseTagTesterFactory tagTesterFactory, params TenantTags?[] tenants)
        => new TenantTagsTester(tenants.OfType<TenantTags>().Select(t => (t, tagTesterFactory.For(t.Tags))).ToArray());

    /// <summary>As <see cref="TenantTagTesterFor"/>, loading all the tags without blocking.</summary>
    public static async Task<ITenantTagTester> TenantTagTesterForAsync(this BaseTagTesterFactory tagTesterFactory, CancellationToken cancellationToken, params TenantTags?[] tenants)
    {
        var testers = new List<(TenantTags, TagTester)>();
        foreach (var tenant in tenants.OfType<TenantTags>())
            testers.Add((tenant, await tagTesterFactory.ForAsync(tenant.Tags, cancellationToken)));
        return new TenantTagsTester(testers);
    }
}
