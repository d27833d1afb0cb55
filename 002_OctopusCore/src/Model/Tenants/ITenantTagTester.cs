/*
 * Checks whether tenant ids and tags satisfy a set of rules, with a second overload for tags
 * alone. Both optional flags default to false, and HasTenant reports whether a tenant is present.
 */
using CalvaDor.MessageContracts.Features.TagSets;
using CalvaDor.MessageContracts.Features.Tenants;

namespace Octopus.Core.Model.Tenants
{
    public interface ITenantTagTester
    {
        bool HasTenant { get; }
        bool AreRulesSatisfied(IEnumerable<TenantId> tenantIds, IEnumerable<TagCanonicalIdOrName> tenantTags, bool tenantRequired = false);
        bool AreRulesSatisfied(IEnumerable<TagCanonicalIdOrName> tenantTags, bool matchWhenNoRulesExist = false);
    }
}
