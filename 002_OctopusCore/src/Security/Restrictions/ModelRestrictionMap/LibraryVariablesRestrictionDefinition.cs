/*
 * Restricts library variable documents, keyed by VariableSetIdentifier, with the custom
 * LibraryVariablesRestriction alone; no conventional rule is chained after it.
 */
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class LibraryVariablesRestrictionDefinition : SpaceDocumentRestrictionDefinition<LibraryVariables, VariableSetIdentifier>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<LibraryVariables, VariableSetIdentifier> restrictionBuilder)
        {
            return restrictionBuilder.AddCustomRestriction<LibraryVariablesRestriction>();
        }
    }
}
