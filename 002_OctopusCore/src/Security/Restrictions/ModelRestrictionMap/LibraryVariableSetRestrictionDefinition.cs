/*
 * Chains two rules for library variable sets: the custom LibraryVariableSetRestrictions first,
 * then an unscoped conventional rule. The conventional part leaves view and edit unrestricted, so
 * those rest on the custom restriction's permission checks. Creating requires
 * LibraryVariableSetCreate and deleting requires LibraryVariableSetDelete.
 */
using Octopus.Core.Model.Variables;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class LibraryVariableSetRestrictionDefinition : SpaceDocumentRestrictionDefinition<LibraryVariableSet, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<LibraryVariableSet, string> restrictionBuilder)
        {
            return restrictionBuilder
                .AddCustomRestriction<LibraryVariableSetRestrictions>()
                .And()
                .AddConventionalRestriction(convention => convention.ViewIsUnrestricted().EditIsUnrestricted().Create(Permission.LibraryVariableSetCreate).Delete(Permission.LibraryVariableSetDelete), scoping => scoping.NotScoped());
        }
    }
}
