using CalvaDor.MessageContracts;

namespace Octopus.Core.Model.Tenants
{
    /// <summary>
    /// Tests tenant IDs and tags against rules.
    /// </summary>
    public interface ITenantTagTester
    {
        bool HasTenant { get; }
        /// <summary>
        /// tenantRequired defaults to false.
        /// </summary>
        bool AreRulesSatisfied(ReferenceCollection tenantIds, ReferenceCollection tenantTags, bool tenantRequired = false);
        bool AreRulesSatisfied(ReferenceCollection tenantTags, bool blockUntenanted = false);
    }
}
