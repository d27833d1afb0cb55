/*
 * Registers RestrictableVariable, keyed by string, as a space document. All of its access checks
 * are left to RestrictableVariableRestriction, added through AddCustomRestriction.
 */
using Octopus.Core.Features.Variables;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class RestrictableVariableRestrictionDefinition: SpaceDocumentRestrictionDefinition<RestrictableVariable, string>
    {
        public RestrictableVariableRestrictionDefinition()
        {
        }
        
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<RestrictableVariable, string> restrictionBuilder)
        {
            return restrictionBuilder.AddCustomRestriction<RestrictableVariableRestriction>();
        }
    }
}
