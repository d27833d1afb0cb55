/*
 * Restricts variable sets in a space solely through the custom VariableSetRestriction, which the
 * builder resolves by type.
 */
using Octopus.Core.Model.Variables;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class VariableSetRestrictionDefinition : SpaceDocumentRestrictionDefinition<VariableSet, VariableSetIdentifier>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<VariableSet, VariableSetIdentifier> restrictionBuilder)
        {
            return restrictionBuilder
                .AddCustomRestriction<VariableSetRestriction>();
        }
    }
}
