/*
 * Applies the same rules as the evaluated policy rule definition to evaluated compliance policy
 * targets. PlatformHubView allows reading, PlatformHubEdit allows edit or delete, and creation is
 * left unrestricted.
 */
using Octopus.Core.Model.CompliancePolicies;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class EvaluatedCompliancePolicyTargetRestrictionDefinition : SystemDocumentRestrictionDefinition<EvaluatedCompliancePolicyTarget, long>
{
    protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<EvaluatedCompliancePolicyTarget, long> restrictionBuilder)
    {
        // CreateIsUnrestricted means only view, edit and delete are gated by a permission, and
        // none of them is scoped.
        return restrictionBuilder
            .AddConventionalRestriction(conventions => conventions
                .View(Permission.PlatformHubView)
                .Edit(Permission.PlatformHubEdit)
                .CreateIsUnrestricted()
                .Delete(Permission.PlatformHubEdit));
    }
}
