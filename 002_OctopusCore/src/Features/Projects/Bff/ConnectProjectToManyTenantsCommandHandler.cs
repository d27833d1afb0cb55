/*
 * Connects one project to several tenants at once, replacing each tenant's environment list for
 * that project. All tenants named in the command are loaded in a single query and indexed by id.
 * Then, tenant by tenant, the tenant variables are trimmed to the new environments, the project
 * connection is replaced and saved, and a modified event is published with the projects the tenant
 * had beforehand. The response echoes the tenant ids taken from the command.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Projects.Bff.MessageContracts;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Infrastructure.DomainEvents;
using Octopus.Core.Model.ProjectAndTenantConnections;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Model.Tenants.Events;
using Octopus.Core.Persistence;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Extensions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Tenants;
using Serilog;

namespace Octopus.Core.Features.Projects.Bff
{
    public class ConnectProjectToManyTenantsCommandHandler : IHandleCommand<ConnectProjectToManyTenantsCommand, ConnectProjectToManyTenantsResponse>
    {
        private readonly IDocumentStore<Tenant, string> tenantStore;
        private readonly IDomainEventBroker domainEventBroker;
        private readonly ITenantVariableRemover tenantVariableRemover;
        private readonly ILogger logger;

        public ConnectProjectToManyTenantsCommandHandler(
            IDocumentStore<Tenant, string> tenantStore,
            IDomainEventBroker domainEventBroker,
            ITenantVariableRemover tenantVariableRemover,
            ILogger logger)
        {
            this.tenantStore = tenantStore;
            this.domainEventBroker = domainEventBroker;
            this.tenantVariableRemover = tenantVariableRemover;
            this.logger = logger;
        }

        public async Task<ConnectProjectToManyTenantsResponse> Handle(ConnectProjectToManyTenantsCommand command, CancellationToken cancellationToken)
        {
            var connectedTenantIds = command.Connections.Select(c => c.TenantId).ToList();
            var disconnectedTenantIds = new List<TenantId>();

            // Tenant ids are turned into their raw string values so the store query can match them
            // against the stored Id.
            var relatedTenantIds = connectedTenantIds.Concat(disconnectedTenantIds).Select(id => id.Value).ToArray();
            var relatedTenants = await tenantStore.Query().Where(t => relatedTenantIds.Contains(t.Id)).ToListAsync(cancellationToken);

            // Keyed back to TenantId so each connection in the command can be looked up directly
            // without another query.
            var tenantsById = relatedTenants.ToDictionary(t => t.Id.ToTenantId());

            foreach (var newTenant in command.Connections)
            {
                // Throws KeyNotFoundException if the command names a tenant that the query did not
                // return.
                var tenant = tenantsById[newTenant.TenantId];
                // ToArray takes a snapshot before anything changes, so the event still carries the
                // tenant's projects as they were before this connection.
                var originallyConnectedProjects = tenant.ProjectEnvironments
                    .Select(pe => pe.ProjectId)
                    .ToArray();

                // On the connect path, the environment list for the project is replaced. Tenant
                // variables are first trimmed to the new list, so none stays on a dropped environment.
                await RemoveTenantVariables(tenant, command.ProjectId, newTenant.Environments, cancellationToken);
                await ReplaceTenantEnvironments(tenant, command.ProjectId, newTenant.Environments, cancellationToken);

                await PublishModifiedEvent(tenant, originallyConnectedProjects, cancellationToken);
            }

            foreach (var disconnectedTenantId in disconnectedTenantIds)
            {
                var tenant = tenantsById[disconnectedTenantId];
                var originallyConnectedProjects = tenant.ProjectEnvironments
                    .Select(pe => pe.ProjectId)
                    .ToArray();

                await RemoveTenantVariables(tenant, command.ProjectId, new HashSet<DeploymentEnvironmentId>(), cancellationToken);

                tenant.DisconnectProject(command.ProjectId);
                await tenantStore.Update(tenant, cancellationToken);

                await PublishModifiedEvent(tenant, originallyConnectedProjects, cancellationToken);
            }

            return new ConnectProjectToManyTenantsResponse(connectedTenantIds, new List<TenantId>());
        }

        /// <summary>
        /// Builds the tenant's intended end state: every connected project with its environments,
        /// with the target project's entry replaced by (or added as) the new list. That map goes to
        /// the remover. For example, a tenant on P1 {E1, E2} and P2 {E3}, connected to P1 with
        /// {E2}, yields P1 → {E2}, P2 → {E3}.
        /// </summary>
        async Task RemoveTenantVariables(Tenant tenant, ProjectId projectId, IReadOnlySet<DeploymentEnvironmentId> newEnvironments, CancellationToken cancellationToken)
        {
            // ToDictionary throws if the tenant lists the same project twice.
            var projectAndEnvironmentIdsAndTenant = tenant
                .ProjectEnvironments
                .ToDictionary(pe => pe.ProjectId, pe => pe.DeploymentEnvironmentIds.ToReadOnlyReferenceCollection());

            // Indexer assignment rather than Add, so this works whether or not the project is
            // already connected.
            projectAndEnvironmentIdsAndTenant[projectId] = newEnvironments.ToReadOnlyReferenceCollection();

            await tenantVariableRemover.RemoveTenantVariablesForTenant(tenant, projectAndEnvironmentIdsAndTenant, cancellationToken);
        }

        /// <summary>
        /// Materialises the environments once, so the same collection is both stored on the tenant
        /// and logged, then persists the tenant.
        /// </summary>
        async Task ReplaceTenantEnvironments(Tenant tenant, ProjectId projectId, IEnumerable<DeploymentEnvironmentId> environments, CancellationToken cancellationToken)
        {
            var environmentReferences = environments.ToReferenceCollection();
            tenant.ConnectProject(projectId, environmentReferences);

            logger.Verbose("Connecting {Project} to {Tenant} with {Environments}", projectId, tenant.Id, environmentReferences.StringJoin());

            await tenantStore.Update(tenant, cancellationToken);
        }

        /// <summary>
        /// Builds the event from the tenant in its changed state plus its earlier project list; the
        /// handler calls this only after the tenant has been updated in the store.
        /// </summary>
        async Task PublishModifiedEvent(Tenant tenant, ProjectId[] originallyConnectedProjects, CancellationToken cancellationToken)
        {
            var modifiedEvent = new TenantModifiedDomainEvent(tenant, originallyConnectedProjects);
            await domainEventBroker.Publish(modifiedEvent, cancellationToken);
        }
    }
}
