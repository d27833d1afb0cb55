/*
 * Registers the access rule for the system-level retention policies configuration document. It
 * uses no conventional permissions and attaches one custom restriction type,
 * ThrowingSystemDocumentRestriction, as its only rule.
 */
using Octopus.Core.Configuration;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class RetentionPoliciesConfigurationRestrictionDefinition : SystemDocumentRestrictionDefinition<RetentionPoliciesConfiguration, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<RetentionPoliciesConfiguration, string> restrictionBuilder)
            => restrictionBuilder.AddCustomRestriction<ThrowingSystemDocumentRestriction<RetentionPoliciesConfiguration>>();
    }
}
