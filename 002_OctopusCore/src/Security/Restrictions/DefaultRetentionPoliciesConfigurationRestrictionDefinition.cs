/*
 * Declares the space-scoped restriction definition for retention policy documents and configures
 * it with no restrictions.
 */
using Octopus.Core.Model.Retention;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions
{
    public class DefaultRetentionPoliciesConfigurationRestrictionDefinition : SpaceDocumentRestrictionDefinition<RetentionPolicyBase, string>
    {
        /// <summary>
        /// The builder call ends the configuration at once and returns the completed state without
        /// any rule steps.
        /// </summary>
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<RetentionPolicyBase, string> restrictionBuilder)
        {
            return restrictionBuilder.NoRestrictions();
        }
    }
}
