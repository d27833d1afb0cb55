/*
 * Tests that reconnecting a project to a tenant with a shorter environment list trims that
 * tenant's variables. The tenant starts connected to the project for Environments-1 and
 * Environments-2, and the command lists only Environments-1. The variable remover must then be
 * called exactly once for that tenant, with a map from the project to that single environment.
 */
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Core.Features.Projects.Bff;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;

namespace Octopus.Tests.Core.Projects;

public class ConnectProjectToManyTenantsCommandHandlerTests
{
    [Fact]
    public async Task Reconnecting_a_tenant_with_fewer_environments_has_its_variables_trimmed_to_the_new_list()
    {
        var project = new ProjectId("Projects-1");
        var tenant = new Tenant(new SpaceId("Spaces-1"), new TenantId("Tenants-1"), "Acme", "acme");
        tenant.ConnectProject(project, [new DeploymentEnvironmentId("Environments-1"), new DeploymentEnvironmentId("Environments-2")]);
        var tenants = Substitute.For<IDocumentStore<Tenant, string>>();
        // Each query builds a new array around the same tenant object, so the handler works on the
        // instance passed to the remover check.
        tenants.Query().Returns(_ => new[] { tenant }.AsQueryable());
        var remover = Substitute.For<ITenantVariableRemover>();
        var handler = new ConnectProjectToManyTenantsCommandHandler(tenants, Substitute.For<IDomainEventBroker>(), remover, Substitute.For<Serilog.ILogger>());

        await handler.Handle(new ConnectProjectToManyTenantsCommand(new SpaceId("Spaces-1"), project,
            [new NewTenantEnvironments(new TenantId("Tenants-1"), new ReadOnlyReferenceCollection<DeploymentEnvironmentId>([new DeploymentEnvironmentId("Environments-1")]))]), CancellationToken.None);

        // Received(1) fails on zero calls or on several; Single() also requires the project's
        // entry to hold exactly one environment.
        await remover.Received(1).RemoveTenantVariablesForTenant(tenant,
            Arg.Is<IReadOnlyDictionary<ProjectId, ReadOnlyReferenceCollection<DeploymentEnvironmentId>>>(d => d[project].Single() == new DeploymentEnvironmentId("Environments-1")), Arg.Any<CancellationToken>());
    }
}
