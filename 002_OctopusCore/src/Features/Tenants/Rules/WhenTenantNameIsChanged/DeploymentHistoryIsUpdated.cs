/*
 * When a tenant is renamed, this handler copies the tenant's current name into every
 * DeploymentHistory row for that tenant. It reads the tenant document first and writes with one
 * raw SQL UPDATE. The write runs under a Polly retry policy. If the tenant no longer exists, it
 * logs a warning and does nothing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NServiceBus;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tenants.MessageContracts;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.Tenants;
using Octopus.Shared.Startup;
using Polly;
using Serilog;

namespace Octopus.Core.Features.Tenants.Rules.WhenTenantNameIsChanged
{
    [Endpoint(EndpointNames.MessageBusEndpoint)]
    public class DeploymentHistoryIsUpdated : IEventuallyHandleEvent<TenantNameChangedEvent>
    {
        readonly ILogger logger;
        private readonly IDocumentStore<DeploymentHistory, DeploymentId> deploymentHistoryStore;
        private readonly IDocumentStore<Tenant, string> tenantDocumentStore;

        public DeploymentHistoryIsUpdated(ILogger logger, IDocumentStore<DeploymentHistory, DeploymentId> deploymentHistoryStore, IDocumentStore<Tenant, string> tenantDocumentStore)
        {
            this.logger = logger;
            this.deploymentHistoryStore = deploymentHistoryStore;
            this.tenantDocumentStore = tenantDocumentStore;
        }

        public async Task Handle(TenantNameChangedEvent e, CancellationToken cancellationToken)
        {
            // The name is read from the stored tenant document, not from the event. The UPDATE
            // therefore writes whatever name is current when the handler runs.
            var tenant = await tenantDocumentStore.GetOrNullAsync(e.TenantId.Value, cancellationToken);
            // A tenant deleted before this handler runs is not an error. The handler logs a
            // warning and returns without touching DeploymentHistory.
            if (tenant == null)
            {
                logger.Warning("Cannot update DeploymentHistory, Tenant {TenantId} not found", e.TenantId);
                return;
            }

            // Any exception is retried up to 5 times, after waits of i*3 seconds: 3, 6, 9, 12 and
            // 15 seconds. That makes 6 attempts and up to 45 seconds of waiting. If the last
            // attempt fails, Polly rethrows its exception out of Handle, and each retry first logs
            // a warning.
            await Policy.Handle<Exception>().WaitAndRetryAsync(5, i => TimeSpan.FromSeconds(i * 3), (ex, span) => logger.Warning(ex, "Failed to update DeploymentHistory. Trying again in {Span} seconds...", span))
                                     .ExecuteAsync(async ct =>
                                     {
                                         // A single set-based UPDATE renames every matching row at
                                         // once. Matching zero rows is not treated as a failure.
                                         // The values are bound as the named parameters @tenantId
                                         // and @tenantName, and ct is the token Polly passes in
                                         // from cancellationToken.
                                         await deploymentHistoryStore.AsSystemRunner().GetQueryExecutor().DbContext.Database.ExecuteNonQueryAsync(@"UPDATE [dbo].[DeploymentHistory] SET TenantName = @tenantName WHERE TenantId = @tenantId",
                                                                                                                                                  ct,
                                                                                                                                                  new()
                                                                                                                                                  {
                                                                                                                                                      { "tenantId", e.TenantId },
                                                                                                                                                      { "tenantName", tenant.Name }
                                                                                                                                                  });
                                     }, cancellationToken);
        }
    }
}
