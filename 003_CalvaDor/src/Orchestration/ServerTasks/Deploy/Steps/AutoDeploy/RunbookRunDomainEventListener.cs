/*
 * Writes an audit event for a runbook run. Handle first reads the run and its snapshot outside any
 * transaction, derives the runbook identifier from the snapshot and resolves a display name. Only
 * then does it open a transaction to store the event built by RunbookRunEventBuilder and commit
 * it.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Features.RunbookSnapshots;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Mediator;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.AutoDeploy
{
    public class RunbookRunDomainEventListener : IHandleEvent<RunbookRunEventV2>
    {
        private readonly IDocumentStore<RunbookRun, string> runbookRunDocumentStore;
        private readonly IDocumentStore<RunbookSnapshot, string> runbookSnapshotDocumentStore;
        private readonly IDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore;
        private readonly IRawRelationalStore store;
        private readonly IRawEventStore eventStore;

        public RunbookRunDomainEventListener(IDocumentStore<RunbookRun, string> runbookRunDocumentStore, 
            IDocumentStore<RunbookSnapshot, string> runbookSnapshotDocumentStore, 
            IDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore, IRawRelationalStore store, IRawEventStore eventStore)
        {
            this.runbookRunDocumentStore = runbookRunDocumentStore;
            this.runbookSnapshotDocumentStore = runbookSnapshotDocumentStore;
            this.runbookDocumentStore = runbookDocumentStore;
            this.store = store;
            this.eventStore = eventStore;
        }
        
        public async Task Handle(RunbookRunEventV2 e, CancellationToken cancellationToken)
        {
            var runbookRun = await runbookRunDocumentStore.GetAsync(e.RunbookRunId.Value, cancellationToken);
            var runbookSnapshot = await runbookSnapshotDocumentStore.GetAsync(runbookRun.RunbookSnapshotId, cancellationToken);
            var runbookId = runbookSnapshot.GetRunbookIdentifier();
            
            var runbook = await GetRunbookOrNull(runbookId, cancellationToken);
            // The name falls back in order: the loaded runbook's name, then the name kept on the
            // run, then the identifier's legacy string form. A runbook that can't be loaded
            // therefore still gets a name.
            var runbookName = runbook?.Name ?? runbookRun.RunbookName ?? runbookId.ToLegacyStringId();
            
            // The transaction is opened only after the document-store reads, so it covers just
            // storing and committing the event.
            using var transaction = await store.BeginTransactionAsync(nameof(RunbookRunDomainEventListener), cancellationToken);

            await eventStore.StoreAsync(transaction, RunbookRunEventBuilder.BuildEvent(e.EventType, 
                    runbookRun, runbookId, runbookName, transaction, runbookRun.SpaceId), cancellationToken);
             
            await transaction.CommitAsync(cancellationToken);
        }
        
        /// <summary>
        /// Only database identifiers are looked up. Any other kind of identifier yields null
        /// without touching the store, and a database id with no document also yields null, which
        /// leaves the name to the fallbacks in Handle.
        /// </summary>
        async Task<Runbook?> GetRunbookOrNull(RunbookIdentifier runbookId, CancellationToken cancellationToken)
        {
            return runbookId switch
            {
                RunbookDatabaseId databaseId => await runbookDocumentStore.GetOrNullAsync(databaseId, cancellationToken),
                _ => null
            };
        }
    }
}
