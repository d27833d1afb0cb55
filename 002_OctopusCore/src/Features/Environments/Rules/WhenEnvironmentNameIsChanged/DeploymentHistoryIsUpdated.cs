/*
 * When an environment is renamed, copies that environment's current name into every
 * DeploymentHistory row for it through a direct SQL update. The name is read from the environment
 * store rather than from the event. If the environment no longer exists, a warning is logged and
 * nothing is updated. The update runs as the system runner, under a retry policy.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Environments.MessageContracts;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using Polly;
using Serilog;

namespace Octopus.Core.Features.Environments.Rules.WhenEnvironmentNameIsChanged;

[Endpoint("MessageBusEndpoint")]
public class DeploymentHistoryIsUpdated : IEventuallyHandleEvent<EnvironmentNameChangedEvent>
{
    readonly ILogger logger;
    readonly IDocumentStore<DeploymentHistory, DeploymentId> deploymentHistoryStore;
    readonly IDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentStore;

    public DeploymentHistoryIsUpdated(ILogger logger, IDocumentStore<DeploymentHistory, DeploymentId> deploymentHistoryStore, IDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentStore)
    {
        this.logger = logger;
        this.deploymentHistoryStore = deploymentHistoryStore;
        this.deploymentEnvironmentStore = deploymentEnvironmentStore;
    }

    public async Task Handle(EnvironmentNameChangedEvent e, CancellationToken cancellationToken)
    {
        // GetOrNullAsync returns null for a missing environment, so a deleted environment ends in
        // the warning below instead of an exception.
        var environment = await deploymentEnvironmentStore.GetOrNullAsync(e.DeploymentEnvironmentId.Value, cancellationToken);
        if (environment == null)
        {
            logger.Warning("Cannot update DeploymentHistory, Environment {EnvironmentId} not found", e.DeploymentEnvironmentId);
            return;
        }

        // Any exception is retried up to 5 times, waiting i * 3 seconds before retry i: 3, 6, 9,
        // 12 and then 15 seconds, 45 seconds in all. If the sixth attempt also fails, its
        // exception propagates.
        await Policy.Handle<Exception>().WaitAndRetryAsync(retryCount: 5,
                sleepDurationProvider: i => TimeSpan.FromSeconds(i * 3),
                onRetry: (ex, span) => logger.Warning(ex, "Failed to update DeploymentHistory. Trying again in {Span} seconds...", span))
            .ExecuteAsync(
                async ct => await deploymentHistoryStore.AsSystemRunner().GetQueryExecutor().DbContext.Database.ExecuteNonQueryAsync(
                    "UPDATE [dbo].[DeploymentHistory] SET EnvironmentName = @environmentName WHERE EnvironmentId = @environmentId", ct,
                    new CommandParameterValues { { "environmentName", environment.Name }, { "environmentId", environment.Id } }),
                cancellationToken);
    }
}
