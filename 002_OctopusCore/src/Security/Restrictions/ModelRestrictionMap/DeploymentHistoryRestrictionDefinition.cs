/*
 * Controls access to deployment history records: viewing needs DeploymentView, while creating,
 * editing and deleting are left to the system. Two conventional restrictions with the same
 * permissions are chained with And(). The first scopes by the record's project, environment and
 * tenant IDs, and the second has no scoping.
 */
using Octopus.Core.Model.Projects;
using Octopus.Core.Resources;

namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    public class DeploymentHistoryRestrictionDefinition : SpaceDocumentRestrictionDefinition<DeploymentHistory, CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<DeploymentHistory, CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentId> restrictionBuilder)
        {
            return restrictionBuilder.AddConventionalRestriction(convention => convention.View(Permission.DeploymentView).OnlySystemCanEdit().OnlySystemCanCreate().OnlySystemCanDelete(), scoping => scoping
                    .Project(p => p.ProjectId)
                    .Environment(p => p.EnvironmentId)
                    .Tenant(p => p.TenantId)).And()
                .AddConventionalRestriction(convention => convention.View(Permission.DeploymentView).OnlySystemCanEdit().OnlySystemCanCreate().OnlySystemCanDelete(), scoping => scoping
                    .NotScoped());
        }
    }
}
