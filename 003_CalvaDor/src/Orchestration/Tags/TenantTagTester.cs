/*
 * Decides whether the optional tenant satisfies a scope made of tenant IDs and tenant tag
 * references.
 */
using System.Linq;
using Nevermore;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Resources;
using Octopus.Core.Model.TagSets;

namespace CalvaDor.Orchestration.Tags
{
    public class TenantTagTester : ITenantTagTester
    {
        readonly Tenant tenant;

        public TenantTagTester(Tenant tenant)
        {
            this.tenant = tenant;
        }

        public bool HasTenant => tenant != null;

        public bool AreRulesSatisfied(ReferenceCollection tenantIds, ReferenceCollection tenantTags, bool tenantRequired = false)
        {
            // With no IDs and no tags, the result fails only when tenantRequired is true and a
            // tenant is present; every other combination passes.
            if (tenantIds.Any() == false && tenantTags.Any() == false)
                return tenantRequired == false || tenant == null;

            // A case-insensitive ID match passes before any tags are compared.
            if (tenant != null && tenantIds.Contains(tenant.Id, System.StringComparer.InvariantCultureIgnoreCase))
                return true;

            if (tenant == null || tenantTags.Any() == false)
                return false;

            return TagTester.AreRulesSatisfied(tenantTags, tenant.TenantTags);
        }

        /// <summary>
        /// Uses an empty ID list and passes blockUntenanted on as tenantRequired.
        /// </summary>
        public bool AreRulesSatisfied(ReferenceCollection tenantTags, bool blockUntenanted = false)
        {
            return AreRulesSatisfied(new ReferenceCollection(), tenantTags, blockUntenanted);
        }
    }
}
