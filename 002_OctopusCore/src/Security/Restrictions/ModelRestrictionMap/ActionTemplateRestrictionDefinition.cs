/*
 * Maps the space-level ActionTemplate document to the ActionTemplateView, Edit, Create and Delete
 * permissions, with no scoping declared.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class ActionTemplateRestrictionDefinition : SpaceDocumentRestrictionDefinition<ActionTemplate, string>
{
    protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<ActionTemplate, string> restrictionBuilder)
    {
        // ActionTemplateVersion uses this same permission set, so access to a template's versions
        // follows access to the template.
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
