/*
 * Prepares a project for bulk tenant connection and records the request as a stored
 * ConnectProjectToTenantsTask. Handle loads the project and switches it, then each of its
 * runbooks, from untenanted to tenanted-or-untenanted where needed. It then resolves the requested
 * tenant and environment ids into entities and adds one task that carries them with the calling
 * user's id. The handler connects no tenants itself; it returns Complete once the task has been
 * added.
 */
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using Octopus.Core.Features.Projects.MessageContracts;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.ProjectAndTenantConnections;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Projects.Events;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Users;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Tenants;
using CalvaDor.MessageContracts.Features.Users;
using CalvaDor.MessageContracts.Extensions;
using Octopus.Core.Extensions;

namespace Octopus.Core.Features.Projects.Bff
{
    public class StartBulkProjectTenantConnectionsBffCommandHandler : IHandleCommand<StartBulkProjectTenantConnectionsBffCommand, StartBulkProjectTenantConnectionsBffResponse>
    {
        readonly IDocumentStore<Project, string> projectStore;
        readonly IDocumentStore<Tenant, string> tenantStore;
        readonly IDocumentStore<StaticDeploymentEnvironment, string> environmentStore;
        readonly IDocumentStore<Runbook, RunbookIdentifier> runbookStore;
        /// <summary>
        /// Holds the task records, and also hands out the id each new task is built with.
        /// </summary>
        readonly IDocumentStore<ConnectProjectToTenantsTask, ConnectProjectToTenantsTaskId> backgroundProcessStore;
        readonly IDomainEventBroker domainEventBroker;
        readonly IOctopusPrincipalInternal octopusPrincipal;

        public StartBulkProjectTenantConnectionsBffCommandHandler(IDocumentStore<Project, string> projectStore,
            IDocumentStore<Tenant, string> tenantStore,
            IDocumentStore<StaticDeploymentEnvironment, string> environmentStore,
            IDocumentStore<Runbook, RunbookIdentifier> runbookStore,
            IDocumentStore<ConnectProjectToTenantsTask, ConnectProjectToTenantsTaskId> backgroundProcessStore,
            IDomainEventBroker domainEventBroker,
            IOctopusPrincipalInternal octopusPrincipal)
        {
            this.projectStore = projectStore;
            this.tenantStore = tenantStore;
            this.environmentStore = environmentStore;
            this.runbookStore = runbookStore;
            this.backgroundProcessStore = backgroundProcessStore;
            this.domainEventBroker = domainEventBroker;
            this.octopusPrincipal = octopusPrincipal;
        }

        /// <summary>
        /// The project and its runbooks are made tenant-capable before the task that references
        /// them is created; an exception from any step propagates, so Complete is returned only
        /// after every step has finished.
        /// </summary>
        public async Task<StartBulkProjectTenantConnectionsBffResponse> Handle(StartBulkProjectTenantConnectionsBffCommand command, CancellationToken cancellationToken)
        {
            var project = await projectStore.GetAsync(command.ProjectId.Value, cancellationToken);
            await EnsureProjectAllowsTenantedDeployment(project, cancellationToken);
            await EnsureProjectRunbooksAllowTenantedDeployment(project, cancellationToken);
            await CreateBackgroundTask(project, command.TenantEnvironments, cancellationToken);
            return StartBulkProjectTenantConnectionsBffResponse.Complete;
        }

        async Task EnsureProjectAllowsTenantedDeployment(Project project, CancellationToken cancellationToken)
        {
            // Projects that are already Tenanted or TenantedOrUntenanted get no update and no
            // event; only Untenanted is widened, so existing untenanted deployments stay possible.
            if (project.TenantedDeploymentMode != TenantedDeploymentMode.Untenanted)
                return;

            project.ChangeTenantedDeploymentMode(TenantedDeploymentMode.TenantedOrUntenanted);
            await projectStore.Update(project, cancellationToken);

            // Raised only when the mode actually changed, and only after the project has been
            // saved.
            await domainEventBroker.Publish(new ProjectModifiedDomainEvent(project), cancellationToken);
        }

        async Task EnsureProjectRunbooksAllowTenantedDeployment(Project project, CancellationToken cancellationToken)
        {
            // Runbooks reference their project through the message-contract ProjectId type, so the
            // string id is wrapped before the query compares it.
            var projectId = new CalvaDor.MessageContracts.Features.Projects.ProjectId(project.Id);
            var runbooks = await runbookStore.Query().Where(r => r.ProjectId == projectId).ToListAsync(cancellationToken);
            foreach (var runbook in runbooks)
            {
                // Applies the same widening rule as for the project, saving each changed runbook
                // with its own update.
                if (runbook.MultiTenancyMode != TenantedDeploymentMode.Untenanted)
                    continue;

                runbook.ChangeMultiTenancyMode(TenantedDeploymentMode.TenantedOrUntenanted);
                await runbookStore.Update(runbook, cancellationToken);
            }
        }

        async Task CreateBackgroundTask(Project project, NewTenantEnvironments[] connections, CancellationToken cancellationToken)
        {
            // Example: connections [{T1, [E1, E2]}, {T2, [E1]}] collect environment ids E1, E2, E1
            // and tenant ids T1, T2, and the mapping below yields [(T1, [E1, E2]), (T2, [E1])].
            var environments = await LoadEnvironments(connections, cancellationToken);
            var tenants = await LoadTenants(connections, cancellationToken);

            (Tenant, StaticDeploymentEnvironment[])[] connectionEntities = connections.Select(c =>
                (tenants[c.TenantId], c.Environments.Select(id => environments[id]).ToArray()))
                .ToArray();

            var connectTask = new ConnectProjectToTenantsTask(await backgroundProcessStore.AllocateId(cancellationToken),
                project,
                connectionEntities,
                octopusPrincipal.Id.ToUserId());

            await backgroundProcessStore.Add(connectTask, cancellationToken);
        }

        async Task<IReadOnlyDictionary<TenantId, Tenant>> LoadTenants(IEnumerable<NewTenantEnvironments> connections, CancellationToken cancellationToken)
        {
            // One id per connection entry, in request order.
            string[] tenantIds = connections.Select(c => c.TenantId.Value).ToArray();
            return (await tenantStore.GetManyAsync(tenantIds, cancellationToken))
                .ToDictionary(t => t.Id.ToTenantId());
        }

        async Task<IReadOnlyDictionary<DeploymentEnvironmentId, StaticDeploymentEnvironment>> LoadEnvironments(IEnumerable<NewTenantEnvironments> connections,
            CancellationToken cancellationToken)
        {
            // Flattens the environments of every connection into one id collection, so a single
            // store call loads them all.
            var environmentsIds = connections.SelectMany(c => c.Environments)
                .Select(e => e.Value)
                .ToReferenceCollection();
            return (await environmentStore.GetManyAsync(environmentsIds, cancellationToken))
                .ToDictionary(t => t.Id.ToDeploymentEnvironmentId());
        }
    }
}
