/*
 * Combines two restrictions on ephemeral environments in a space, joined by And(). The first
 * checks view, edit and delete against the environment's own Id. The second checks only creation,
 * unscoped, with EnvironmentCreate.
 */
using Octopus.Core.Model.Environments;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class EphemeralDeploymentEnvironmentRestrictionDefinition : SpaceDocumentRestrictionDefinition<EphemeralDeploymentEnvironment, string>
{
    protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<EphemeralDeploymentEnvironment, string> restrictionBuilder)
    {
        // Each restriction marks as unrestricted the actions the other one covers. For example, an
        // edit is checked with EnvironmentEdit by the first restriction and passes the second
        // untouched, while a create passes the first and needs EnvironmentCreate in the second.
        return restrictionBuilder.AddConventionalRestriction(
                convention => convention.View(Permission.EnvironmentView)
                    .Edit(Permission.EnvironmentEdit)
                    .CreateIsUnrestricted()
                    .Delete(Permission.EnvironmentDelete),
                scoping => scoping.Environment(e => e.Id))
            .And()
            .AddConventionalRestriction(
                convention => convention.ViewIsUnrestricted().EditIsUnrestricted().Create(Permission.EnvironmentCreate).DeleteIsUnrestricted(),
                scoping => scoping.NotScoped());
    }
}
