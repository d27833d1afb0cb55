/*
 * Sets the access rules for deployment completion documents held in a space, using one
 * conventional restriction and no scoping.
 */
using Octopus.Core.Model.Projects.DeploymentCompletions;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class DeploymentCompletionRestrictionDefinition : SpaceDocumentRestrictionDefinition<DeploymentCompletion, string>
{
    protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<DeploymentCompletion, string> restrictionBuilder)
    {

        // Editing is left to the system, while view, create and delete each need their own
        // deployment permission.
        return restrictionBuilder.AddConventionalRestriction(conventions =>conventions
                .View(Permission.DeploymentView)
                .OnlySystemCanEdit()
                .Create(Permission.DeploymentCreate)
                .Delete(Permission.DeploymentDelete),
            scoping => scoping.NotScoped());
    }
}
