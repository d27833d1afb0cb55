/*
 * Reacts to a RunbookSnapshotNameChangedEvent by writing the snapshot's current name into every
 * RunbookRunHistory row that references that snapshot. The handler first loads the snapshot from
 * its document store. It then issues one SQL UPDATE through the run-history store's database
 * context, wrapped in a Polly retry policy. The name is read once before retrying begins, so every
 * attempt writes the same value.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.RunbookSnapshots.MessageContracts;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Mediator;
using Polly;
using Serilog;

namespace Octopus.Core.Features.RunbookSnapshots.Rules.WhenRunbookSnapshotNameIsChanged
{
    /// <summary>
    /// Updates RunbookRunHistory for updated RunbookSnapshot
    /// </summary>
    [Endpoint("MessageBusEndpoint")]
    public class RunbookRunHistoryIsUpdated : IEventuallyHandleEvent<RunbookSnapshotNameChangedEvent>
    {
        readonly ILogger logger;
        readonly IDocumentStore<RunbookRunHistory, CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns.RunbookRunId> runbookRunHistoryStore;
        readonly IDocumentStore<RunbookSnapshot, string> runbookSnapshotDocumentStore;

        public RunbookRunHistoryIsUpdated(
            ILogger logger,
            IDocumentStore<RunbookRunHistory, CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns.RunbookRunId> runbookRunHistoryStore,
            IDocumentStore<RunbookSnapshot, string> runbookSnapshotDocumentStore)
        {
            this.logger = logger;
            this.runbookRunHistoryStore = runbookRunHistoryStore;
            this.runbookSnapshotDocumentStore = runbookSnapshotDocumentStore;
        }

        public async Task Handle(RunbookSnapshotNameChangedEvent e, CancellationToken cancellationToken)
        {
            // The snapshot store is keyed by string, so the event's typed snapshot ID is unwrapped
            // with Value for the lookup.
            var runbookSnapshot = await runbookSnapshotDocumentStore.GetOrNullAsync(e.RunbookSnapshotId.Value, cancellationToken);
            // A missing snapshot is logged and the handler returns normally instead of throwing,
            // so the event completes with no rows changed.
            if (runbookSnapshot == null)
            {
                logger.Warning(
                    "Cannot update RunbookRunHistory, RunbookSnapshot {RunbookSnapshotId} not found",
                    e.RunbookSnapshotId);

                return;
            }

            // Update RunbookRunHistory for this RunbookSnapshot with up to date name
            var policy = Policy
                .Handle<System.Exception>()
                .WaitAndRetryAsync(
                    retryCount: 5,
                    retryCounter => TimeSpan.FromSeconds(retryCounter * 3),
                    (ex, span) => logger
                        .Warning(ex, "Failed to update RunbookRunHistory. Trying again in {Span} seconds...", span)
                );

            // Any exception triggers up to five retries, six attempts in all. Before each retry
            // the policy waits retryCounter * 3 seconds (3, 6, 9, 12 and 15 seconds, 45 seconds at
            // most), and each retry is logged as a warning with its delay. The final failure
            // propagates to the caller.
            await policy.ExecuteAsync(async ct =>
            {
                // The update runs through the store returned by AsSystemRunner rather than through
                // the injected store directly. That store is obtained inside the delegate, so each
                // attempt gets it afresh.
                var runbookRunHistorySystemScopedStore = runbookRunHistoryStore.AsSystemRunner();

                // Parameterised SQL updates all matching rows in one statement without loading any
                // documents. If no history rows reference the snapshot, the statement simply
                // affects zero rows.
                await runbookRunHistorySystemScopedStore
                    .GetQueryExecutor()
                    .DbContext
                    .Database
                    .ExecuteNonQueryAsync(
                        "UPDATE [dbo].[RunbookRunHistory] SET RunbookSnapshotName = @runbookSnapshotName WHERE RunbookSnapshotId = @runbookSnapshotId",
                        ct,
                        new CommandParameterValues
                        {
                            { "runbookSnapshotId", e.RunbookSnapshotId },
                            { "runbookSnapshotName", runbookSnapshot.Name }
                        });
            }, cancellationToken);
        }
    }
}
