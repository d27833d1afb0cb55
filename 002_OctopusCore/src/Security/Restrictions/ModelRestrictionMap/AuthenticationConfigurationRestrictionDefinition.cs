/*
 * Applies the builder's SystemConfiguratorsCanModifyOnly rule to AuthenticationConfiguration
 * system documents, a rule that names modification rather than every action.
 */
using Octopus.Core.Authentication;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class AuthenticationConfigurationRestrictionDefinition : SystemDocumentRestrictionDefinition<AuthenticationConfiguration, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISystemRestrictionBuilder<AuthenticationConfiguration, string> restrictionBuilder)
        {
            return restrictionBuilder.SystemConfiguratorsCanModifyOnly();
        }
    }
}
