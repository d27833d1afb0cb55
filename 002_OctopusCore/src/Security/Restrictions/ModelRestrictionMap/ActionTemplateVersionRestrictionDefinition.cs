/*
 * Gives space-level ActionTemplateVersion documents the permissions used for ActionTemplate
 * documents (view, edit, create and delete) with no scoping. A principal who can work with a
 * template can therefore work with its versions in the same way.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class ActionTemplateVersionRestrictionDefinition : SpaceDocumentRestrictionDefinition<ActionTemplateVersion, string>
{
    protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<ActionTemplateVersion, string> restrictionBuilder)
    {
        return restrictionBuilder
            .AddConventionalRestriction(conventions => conventions
                    .View(Permission.ActionTemplateView)
                    .Edit(Permission.ActionTemplateEdit)
                    .Create(Permission.ActionTemplateCreate)
                    .Delete(Permission.ActionTemplateDelete),
                scoping => scoping
                    .NotScoped());
    }
}
