/*
 * When an environment is renamed, copies that environment's current name into every
 * RunbookRunHistory row for it with one parameterised SQL update. A missing environment logs a
 * warning and leaves the rows untouched. The update runs as the system runner and is retried on
 * failure with growing waits, so a brief database error does not lose the rename.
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
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using Polly;
using Serilog;

namespace Octopus.Core.Features.Environments.Rules.WhenEnvironmentNameIsChanged;

[Endpoint("MessageBusEndpoint")]
public class RunbookRunHistoryIsUpdated : IEventuallyHandleEvent<EnvironmentNameChangedEvent>
{
    readonly ILogger logger;
    readonly IDocumentStore<RunbookRunHistory, RunbookRunId> runbookRunHistoryStore;
    readonly IDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentStore;

    public RunbookRunHistoryIsUpdated(ILogger logger,
                                      IDocumentStore<RunbookRunHistory, RunbookRunId> runbookRunHistoryStore,
                                      IDocumentStore<DeploymentEnvironmentBase, string> deploymentEnvironmentStore)
    {
        this.logger = logger;
        this.runbookRunHistoryStore = runbookRunHistoryStore;
        this.deploymentEnvironmentStore = deploymentEnvironmentStore;
    }

    public async Task Handle(EnvironmentNameChangedEvent e, CancellationToken cancellationToken)
    {
        // Get the most up to date name for the environment, as the message payload may be out of date - EnvironmentNameChangedEvent is handled asynchronously
        var environment = await deploymentEnvironmentStore.GetOrNullAsync(e.DeploymentEnvironmentId.Value, cancellationToken);
        // GetOrNullAsync gives null when the environment has been deleted since the event was
        // raised; there is then no name to copy.
        if (environment == null)
        {
            logger.Warning("Cannot update RunbookRunHistory, Environment {EnvironmentId} not found", e.DeploymentEnvironmentId);
            return;
        }

        // Every exception type triggers a retry. There are 5 retries after the first attempt, with
        // waits of 3, 6, 9, 12 and 15 seconds, since each wait is the retry number times 3. After
        // the last retry fails, the exception reaches the caller.
        await Policy.Handle<Exception>().WaitAndRetryAsync(retryCount: 5,
                sleepDurationProvider: i => TimeSpan.FromSeconds(i * 3),
                onRetry: (ex, span) => logger.Warning(ex, "Failed to update RunbookRunHistory. Trying again in {Span} seconds...", span))
            .ExecuteAsync(
                async ct => await runbookRunHistoryStore.AsSystemRunner().GetQueryExecutor().DbContext.Database.ExecuteNonQueryAsync(
                    @"UPDATE [dbo].[RunbookRunHistory] SET EnvironmentName = @environmentName WHERE EnvironmentId = @environmentId", ct,
                    new CommandParameterValues { { "environmentName", environment.Name }, { "environmentId", environment.Id } }),
                cancellationToken);
    }
}
