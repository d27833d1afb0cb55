/*
 * Combines two conventional rules for static deployment environments, joined with And. The first
 * checks view, edit and delete against environment permissions scoped by the environment's own id,
 * and leaves create open. The second leaves everything open except create, which needs
 * EnvironmentCreate without any scope. Each operation is therefore restricted by exactly one of
 * the two rules.
 */
using Octopus.Core.Model.Environments;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class StaticDeploymentEnvironmentRestrictionDefinition : SpaceDocumentRestrictionDefinition<StaticDeploymentEnvironment, string>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<StaticDeploymentEnvironment, string> restrictionBuilder)
        {
            // Example: editing Environments-1 needs an EnvironmentEdit grant whose scope covers
            // Environments-1, while creating any environment needs EnvironmentCreate whatever the
            // grant's scope is.
            return restrictionBuilder
                .AddConventionalRestriction(convention => convention.View(Permission.EnvironmentView)
                                                          .Edit(Permission.EnvironmentEdit)
                                                          .CreateIsUnrestricted()
                                                          .Delete(Permission.EnvironmentDelete),
                                                        scoping => scoping.Environment(e => e.Id))
                .And()
                .AddConventionalRestriction(convention => convention.ViewIsUnrestricted()
                                                          .EditIsUnrestricted()
                                                          .Create(Permission.EnvironmentCreate)
                                                          .DeleteIsUnrestricted(),
                                                        scoping => scoping.NotScoped());
        }
    }
}
