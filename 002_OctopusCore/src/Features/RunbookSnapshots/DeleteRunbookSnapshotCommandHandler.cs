/*
 * Deletes a single runbook snapshot by id. The handler loads the snapshot, then the project and
 * runbook it names. It refuses when the project keeps runbooks in Git and the snapshot carries a
 * Git commit. Otherwise it stores a Deleted audit event first and removes the snapshot afterwards.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Octopus.Core.Features.RunbookSnapshots.Mapping;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Security.Permissions;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookSnapshots;

namespace Octopus.Core.Features.RunbookSnapshots;

public class DeleteRunbookSnapshotCommandHandler : IHandleCommand<DeleteRunbookSnapshotCommand, DeleteRunbookSnapshotResponse>
{
    readonly IDocumentStore<RunbookSnapshot, string> runbookSnapshotStore;
    readonly IReadOnlyDocumentStore<Project, string> projectStore;
    readonly IDocumentStore<Runbook, RunbookIdentifier> runbookStore;
    readonly IEventStore eventStore;

    public DeleteRunbookSnapshotCommandHandler(IDocumentStore<RunbookSnapshot, string> runbookSnapshotStore,
            IReadOnlyDocumentStore<Project, string> projectStore,
            IDocumentStore<Runbook, RunbookIdentifier> runbookStore,
            IEventStore eventStore)
    {
        this.runbookSnapshotStore = runbookSnapshotStore;
        this.projectStore = projectStore;
        this.runbookStore = runbookStore;
        this.eventStore = eventStore;
    }

    /// <summary>
    /// The project and runbook are loaded only to check the Git rule and to describe the audit
    /// event; the snapshot itself holds the ids they are looked up by.
    /// </summary>
    public async Task<DeleteRunbookSnapshotResponse> Handle(DeleteRunbookSnapshotCommand command, CancellationToken cancellationToken)
    {
        // Snapshots of a database process have a null GitReference.GitCommit, so they can still be
        // deleted here even when the project's runbooks are in Git.
        var runbookSnapshot = await runbookSnapshotStore.GetAsync(command.Id.Value, cancellationToken);
        var project = await projectStore.GetAsync(runbookSnapshot.ProjectId.Value, cancellationToken);
        // The snapshot's runbook id is treated as a database id, whatever persistence the project
        // now uses.
        var runbook = await runbookStore.GetAsync(new RunbookDatabaseId(runbookSnapshot.RunbookId), cancellationToken);

        //If the runbook is in git, don't allow deleting a single snapshot
        if (project.PersistenceSettings.HasRunbooksInGit() && (runbookSnapshot.GitReference?.GitCommit != null))
            throw new DomainException("Deleting independent Runbook snapshots is not supported for Runbooks stored in Git.");

        // Audit
        var auditEvent = RunbookSnapshotHandlerHelpers.CreateAuditEvent(runbookSnapshot, runbook, project, EventCategory.Deleted);
        // The audit event is built and stored while the snapshot still exists, and the removal
        // follows it.
        await eventStore.StoreAsync(auditEvent, cancellationToken);

        // The snapshot is removed only after its Deleted audit event has been stored.
        await runbookSnapshotStore.Remove(runbookSnapshot, cancellationToken, true);

        return new DeleteRunbookSnapshotResponse();
    }
}
