/*
 * Guards versions of compliance policies. Reading needs PlatformHubView and creating needs
 * PlatformHubEdit, while edit and delete are left to the system. A user can therefore add a new
 * version but cannot change or remove an existing one.
 */
using Octopus.Core.Model.CompliancePolicies;
using Octopus.Core.Model.Users;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class CompliancePolicyVersionRestrictionDefinition
        : SystemDocumentRestrictionDefinition<CompliancePolicyVersion, CompliancePolicyVersionId>
    {
        protected override IConfigurationComplete ConfigureRestriction(
            ISystemRestrictionBuilder<CompliancePolicyVersion, CompliancePolicyVersionId> restrictionBuilder)
        {
            return restrictionBuilder.AddConventionalRestriction(conventions =>
                conventions.View(Permission.PlatformHubView)
                    .OnlySystemCanEdit()
                    .Create(Permission.PlatformHubEdit)
                    .OnlySystemCanDelete()
            );
        }
    }
}
