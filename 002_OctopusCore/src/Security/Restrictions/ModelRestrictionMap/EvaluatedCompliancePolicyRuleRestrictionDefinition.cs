/*
 * Sets permissions for evaluated compliance policy rules, a system-level document keyed by long.
 * PlatformHubView allows reading and PlatformHubEdit allows edit or delete, while creation needs
 * no permission.
 */
using Octopus.Core.Model.CompliancePolicies;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class EvaluatedCompliancePolicyRuleRestrictionDefinition : SystemDocumentRestrictionDefinition<EvaluatedCompliancePolicyRule, long>
{
    protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<EvaluatedCompliancePolicyRule, long> restrictionBuilder)
    {
        // The system builder takes only a conventions lambda here, so no scoping is applied to
        // these rules.
        return restrictionBuilder
            .AddConventionalRestriction(conventions => conventions
                .View(Permission.PlatformHubView)
                .Edit(Permission.PlatformHubEdit)
                .CreateIsUnrestricted()
                .Delete(Permission.PlatformHubEdit));
    }
}
