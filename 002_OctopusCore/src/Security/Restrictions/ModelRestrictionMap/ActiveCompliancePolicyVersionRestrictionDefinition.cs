/*
 * Registers ActiveCompliancePolicyVersion as a system-partition document under conventional
 * permissions. PlatformHubView is needed to read it, and PlatformHubEdit is needed to edit, create
 * or delete it.
 */
using Octopus.Core.Model.CompliancePolicies;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class ActiveCompliancePolicyVersionRestrictionDefinition : SystemDocumentRestrictionDefinition<ActiveCompliancePolicyVersion, ActiveCompliancePolicyVersionId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<ActiveCompliancePolicyVersion, ActiveCompliancePolicyVersionId> restrictionBuilder)
        {
            // As this is a system document, each permission here must pass the system-level check
            // made when the conventional registration is built, or configuration throws.
            return restrictionBuilder.AddConventionalRestriction(conventions => conventions
                .View(Permission.PlatformHubView)
                .Edit(Permission.PlatformHubEdit)
                .Create(Permission.PlatformHubEdit)
                .Delete(Permission.PlatformHubEdit));
        }
    }
}
