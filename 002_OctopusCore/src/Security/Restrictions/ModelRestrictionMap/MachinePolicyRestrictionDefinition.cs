/*
 * Restricts machine policies in a space with one unscoped conventional rule that gives each action
 * its own permission: MachinePolicyView, MachinePolicyEdit, MachinePolicyCreate and
 * MachinePolicyDelete.
 */
using Octopus.Core.Model.Policies;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class MachinePolicyRestrictionDefinition : SpaceDocumentRestrictionDefinition<MachinePolicy, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<MachinePolicy, string> restrictionBuilder)
        {
            return restrictionBuilder
                .AddConventionalRestriction(conventions => conventions.View(Permission.MachinePolicyView).Edit(Permission.MachinePolicyEdit).Create(Permission.MachinePolicyCreate).Delete(Permission.MachinePolicyDelete), scoping => scoping.NotScoped())
            ;
        }
    }
}
