/*
 * Guards dashboard items, keyed by deployment ID. Viewing needs DeploymentView scoped to the
 * item's environment, project and tenant, while edit, create and delete carry no permission check.
 */
namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    using Octopus.Core.Model.Dashboards;
        using Octopus.Core.Resources;
    using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;

    public class DashboardItemRestrictionDefinition : SpaceDocumentRestrictionDefinition<DashboardItem, DeploymentId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<DashboardItem, DeploymentId> restrictionBuilder)
        {
            // Each scope reads one ID per item, unlike list-based scoping.
            return restrictionBuilder.AddConventionalRestriction(
                conventions => conventions.View(Permission.DeploymentView).EditIsUnrestricted().CreateIsUnrestricted().DeleteIsUnrestricted(),
                scoping => scoping.Environment(m => m.EnvironmentId).Project(m => m.ProjectId).Tenant(m => m.TenantId));
        }
    }
}
