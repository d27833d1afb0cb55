/*
 * Guards system-level compliance policies, keyed by CompliancePolicyIdentifier. Viewing needs
 * PlatformHubView, and edit, create and delete all need the single PlatformHubEdit permission. No
 * scoping is configured, so each check applies system-wide rather than per space or project.
 */
using Octopus.Core.Model.CompliancePolicies;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class CompliancePolicyRestrictionDefinition
        : SystemDocumentRestrictionDefinition<CompliancePolicy, CompliancePolicyIdentifier>
    {
        protected override IConfigurationComplete ConfigureRestriction(
            ISystemRestrictionBuilder<CompliancePolicy, CompliancePolicyIdentifier> restrictionBuilder)
        {
            return restrictionBuilder.AddConventionalRestriction(conventions =>
                conventions.View(Permission.PlatformHubView)
                    .Edit(Permission.PlatformHubEdit)
                    .Create(Permission.PlatformHubEdit)
                    .Delete(Permission.PlatformHubEdit)
            );
        }
    }
}
