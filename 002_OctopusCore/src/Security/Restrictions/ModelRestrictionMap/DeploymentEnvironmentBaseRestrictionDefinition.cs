/*
 * Defines access rules for environments in a space as two conventional restrictions chained with
 * And(). The first ties view, edit and delete permissions to the environment's own Id. The second
 * has no scoping and carries the create permission.
 */
using Octopus.Core.Model.Environments;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class DeploymentEnvironmentBaseRestrictionDefinition: SpaceDocumentRestrictionDefinition<DeploymentEnvironmentBase, string>
{
    protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<DeploymentEnvironmentBase, string> restrictionBuilder)
    {
        return restrictionBuilder.AddConventionalRestriction(
                convention => convention
                    .View(Permission.EnvironmentView)
                    .Edit(Permission.EnvironmentEdit)
                    .CreateIsUnrestricted()
                    .Delete(Permission.EnvironmentDelete),
                scoping => scoping.Environment(e => e.Id))
            .And()
            .AddConventionalRestriction(
                convention => convention
                    .ViewIsUnrestricted()
                    .EditIsUnrestricted()
                    .Create(Permission.EnvironmentCreate)
                    .DeleteIsUnrestricted(),
                scoping => scoping.NotScoped());
    }
}
