/*
 * Declares who may view and change deployment processes in a space. Viewing needs ProcessView,
 * while edit, create and delete all need ProcessEdit. Access is scoped by the project held in the
 * process's OwnerId.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class DeploymentProcessRestrictionDefinition : SpaceDocumentRestrictionDefinition<DeploymentProcess, DeploymentProcessIdentifier>
{
    protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<DeploymentProcess, DeploymentProcessIdentifier> restrictionBuilder)
    {
        // The project scope reads OwnerId rather than a ProjectId field.
        // GainAccessToProjectsViaTenants is chained onto that project scope.
        return restrictionBuilder
            .AddConventionalRestriction(
                conventions => conventions
                    .View(Permission.ProcessView)
                    .Edit(Permission.ProcessEdit)
                    .Create(Permission.ProcessEdit)
                    .Delete(Permission.ProcessEdit),
                scoping => scoping
                    .Project(m => m.OwnerId).GainAccessToProjectsViaTenants());
    }
}
