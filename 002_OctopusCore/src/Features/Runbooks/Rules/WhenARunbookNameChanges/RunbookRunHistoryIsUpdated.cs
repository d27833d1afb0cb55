/*
 * Handles a runbook rename by writing the runbook's current name, read from the document store,
 * into every RunbookRunHistory row with that runbook id. The SQL update is retried if it fails.
 */
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using Polly;
using Serilog;

namespace Octopus.Core.Features.Runbooks.Rules.WhenARunbookNameChanges;

[Endpoint("MessageBusEndpoint")]
public class RunbookRunHistoryIsUpdated(ILogger logger, IDocumentStore<RunbookRunHistory, RunbookRunId> runbookRunHistoryStore, IDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore)
    : IEventuallyHandleEvent<RunbookNameChangedEvent>
{
    public async Task Handle(RunbookNameChangedEvent e, CancellationToken cancellationToken)
    {
        // The event's id is wrapped as a database id. A null result means the runbook is not in
        // the database, so the handler logs a warning and returns without touching the history.
        var runbook = await runbookDocumentStore.GetOrNullAsync(new RunbookDatabaseId(e.RunbookId.Value), cancellationToken);
        if (runbook == null)
        {
            logger.Warning("Cannot update RunbookRunHistory, Runbook {RunbookId} not found. It maybe stored as Config as Code", e.RunbookId);
            return;
        }

        // Retries up to five times after the first attempt, waiting 3, 6, 9, 12 and then 15
        // seconds. If all six attempts fail, the last exception propagates.
        var policy = Policy.Handle<Exception>()
            .WaitAndRetryAsync(5, i => TimeSpan.FromSeconds(i * 3), (ex, span) => logger.Warning(ex,
                "Failed to update RunbookRunHistory. Trying again in {Span} seconds...", span));

        await policy.ExecuteAsync(
            async ct => await runbookRunHistoryStore
                .AsSystemRunner()
                .GetQueryExecutor()
                .DbContext.Database
                .ExecuteNonQueryAsync(
                    "UPDATE [dbo].[RunbookRunHistory] SET RunbookName = @runbookName WHERE RunbookId = @runbookId",
                    ct,
                    new CommandParameterValues { { "runbookId", e.RunbookId }, { "runbookName", runbook.Name } }), cancellationToken);
    }
}
