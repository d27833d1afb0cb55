/*
 * Leaves connect-project-to-tenants task documents in a space open. View, edit, create and delete
 * need no permission, and no scoping is applied, so tasks are not filtered by project, environment
 * or tenant.
 */
namespace Octopus.Core.Security.Restrictions.ModelRestrictionMap
{
    using Octopus.Core.Features.Projects.MessageContracts;
    using Octopus.Core.Model.ProjectAndTenantConnections;

    public class ConnectProjectToTenantsTaskRestrictionDefinition : SpaceDocumentRestrictionDefinition<ConnectProjectToTenantsTask, ConnectProjectToTenantsTaskId>
    {
        protected override IConfigurationComplete ConfigureRestriction(ISpaceRestrictionBuilder<ConnectProjectToTenantsTask, ConnectProjectToTenantsTaskId> restrictionBuilder)
        {
            return restrictionBuilder.AddConventionalRestriction(
                conventions => conventions.ViewIsUnrestricted().EditIsUnrestricted().CreateIsUnrestricted().DeleteIsUnrestricted(),
                scoping => scoping.NotScoped());
        }
    }
}
