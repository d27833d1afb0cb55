/*
 * Guards parent deployment environments in a space with two combined rules. The first is scoped to
 * the environment's own Id and needs EnvironmentView, EnvironmentEdit or EnvironmentDelete. The
 * second is unscoped and needs EnvironmentCreate for creation only.
 */
using System.Diagnostics.CodeAnalysis;
using Octopus.Core.Model.Environments;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class ParentDeploymentEnvironmentRestrictionDefinition : SpaceDocumentRestrictionDefinition<ParentDeploymentEnvironment, string>
{
    protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<ParentDeploymentEnvironment, string> restrictionBuilder)
    {
        // Each rule leaves unrestricted exactly the actions the other one checks. Each of view,
        // edit, create and delete is therefore decided by a single permission.
        return restrictionBuilder
            .AddConventionalRestriction(
                convention => convention.View(Permission.EnvironmentView).Edit(Permission.EnvironmentEdit).CreateIsUnrestricted().Delete(Permission.EnvironmentDelete),
                scoping => scoping.Environment(e => e.Id))
            .And()
            .AddConventionalRestriction(
                convention => convention.ViewIsUnrestricted().EditIsUnrestricted().Create(Permission.EnvironmentCreate).DeleteIsUnrestricted(),
                scoping => scoping.NotScoped());
    }
}
