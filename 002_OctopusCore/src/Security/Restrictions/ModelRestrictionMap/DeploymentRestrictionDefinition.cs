/*
 * Sets the rules for deployments in a space. Viewing, creating and deleting each need their own
 * deployment permission, and editing is left to the system. Checks are scoped by environment,
 * project and tenant together.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap;

public class DeploymentRestrictionDefinition : SpaceDocumentRestrictionDefinition<Deployment, DeploymentId>
{
    protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<Deployment, DeploymentId> restrictionBuilder)
    {
        // OnlySystemCanEdit means no user permission grants edits. All three scope values are read
        // from fields on the deployment itself.
        return restrictionBuilder
            .AddConventionalRestriction(
                conventions => conventions.View(Permission.DeploymentView).OnlySystemCanEdit().Create(Permission.DeploymentCreate).Delete(Permission.DeploymentDelete),
                scoping => scoping
                    .Environment(m => m.EnvironmentId)
                    .Project(m => m.ProjectId)
                    .Tenant(m => m.TenantId));
    }
}
