/*
 * Guards templated project values, keyed by TemplatedProjectValuesIdentifier, with one unscoped
 * conventional rule. Reading needs VariableView, and editing, creating and deleting all need
 * VariableEdit, so they follow the variable permissions rather than permissions of their own.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class TemplatedProjectValuesRestrictionDefinition : SpaceDocumentRestrictionDefinition<TemplatedProjectValues, TemplatedProjectValuesIdentifier>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<TemplatedProjectValues, TemplatedProjectValuesIdentifier> restrictionBuilder)
        {
            // Example: a principal holding only VariableView may read these values, but any
            // change, addition or removal is refused until it also holds VariableEdit.
            return restrictionBuilder
                .AddConventionalRestriction(convention => convention.View(Permission.VariableView)
                                                                    .Edit(Permission.VariableEdit)
                                                                    .Create(Permission.VariableEdit)
                                                                    .Delete(Permission.VariableEdit),
                                            scoping => scoping.NotScoped());
        }
    }
}
