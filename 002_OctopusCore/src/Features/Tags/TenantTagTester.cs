/*
 * Decides whether a set of tenants (zero, one or many) meets a rule made of explicit tenant ids
 * and tenant tags. The constructor builds one TagTester per tenant from its TenantTags, and
 * AreRulesSatisfied tries the rule in order: an empty rule first, then a direct id match, then a
 * tag match that every tenant must pass.
 */
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.TagSets;
using Octopus.Shared.Util;
using System.Linq;
using CalvaDor.MessageContracts;

namespace Octopus.Core.Features.Tags
{
    public class TenantTagTester : ITenantTagTester
    {
        /// <summary>
        /// Never null: a null array from the caller becomes an empty one.
        /// </summary>
        private readonly Tenant[] tenants;
        /// <summary>
        /// Parallel to tenants, one tester per tenant in the same order.
        /// </summary>
        private readonly TagTester[] tagTesters;

        public TenantTagTester(Tenant tenant)
            : this(tenant == null ? new Tenant[0] : new[] { tenant })
        {
        }

        public TenantTagTester(Tenant[] tenants)
        {
            this.tenants = tenants ?? new Tenant[0];
            tagTesters = this.tenants.Select(t => new TagTester(t.TenantTags)).ToArray();
        }

        public bool HasTenant => tenants.Any();

        public bool AreRulesSatisfied(ReferenceCollection tenantIds, ReferenceCollection tenantTags,
            bool tenantRequired = false)
        {
            // An empty rule passes unless tenantRequired is set; then the result is
            // tenants.None().
            if (tenantIds.Count == 0 && tenantTags.Count == 0)
            {
                return !tenantRequired || tenants.None();
            }

            // Every held tenant must be named by id. For example, with tenants T1 and T2 and
            // tenantIds {T1}, this fails and the tags decide.
            if ((tenants.Any() && tenants.All(tenant => tenantIds.Contains(tenant.Id))))
            {
                return true;
            }

            if (!tenants.Any() || tenantTags.Count == 0)
            {
                return false;
            }

            return tagTesters.All(tester => tester.AreRulesSatisfied(tenantTags));
        }

        /// <summary>
        /// Tag-only rule: passes an empty id collection, and blockUntenanted becomes
        /// tenantRequired.
        /// </summary>
        public bool AreRulesSatisfied(ReferenceCollection tenantTags, bool blockUntenanted = false)
        {
            return AreRulesSatisfied(new ReferenceCollection(), tenantTags, blockUntenanted);
        }
    }
}
