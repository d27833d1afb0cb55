/*
 * Builds the audit event raised when a runbook process is modified. Modified loads the owning
 * project and then picks a path by the kind of process id. A Git id gives the project, ref and
 * slug used to find the runbook. Any other id looks the runbook up by the process's RunbookId.
 * Each path yields one Modified event in the process's space that names the runbook and the
 * project.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;

#nullable enable

namespace Octopus.Core.Model.Events.Contributors;

public class RunbookProcessEventContributor(IReadOnlyDocumentStore<Project, string> projectDocumentStore, IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore)
    : DefaultEventContributor<RunbookProcess, RunbookProcessIdentifier>
{
    public override async IAsyncEnumerable<EventBuilder> Modified(
        RunbookProcess? fromDocument,
        RunbookProcess toDocument,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // Read through an all-permissions view, so the lookup does not depend on the current
        // user's access; both branches share the loaded project.
        var project = await projectDocumentStore.AsUserWithAllPermissions().GetAsync(toDocument.ProjectId.Value, cancellationToken);

        // Only a Git id carries the ref and slug needed to build a RunbookGitId, so every other id
        // goes to the database path.
        if (toDocument.Id is RunbookProcessGitId runbookProcessGitId)
        {
            yield return await ModifiedGitProcess(toDocument, runbookProcessGitId, project, cancellationToken);
        }
        else
        {
            yield return await ModifiedDatabaseProcess(toDocument, project, cancellationToken);
        }
    }

    async Task<EventBuilder> ModifiedDatabaseProcess(RunbookProcess toDocument, Project project, CancellationToken cancellationToken)
    {
        var runbookDatabaseId = new RunbookDatabaseId(toDocument.RunbookId);
        var runbook = await runbookDocumentStore.AsUserWithAllPermissions().GetAsync(runbookDatabaseId, cancellationToken);
        // Runbook and project appear as references, and the event is also related to the process's
        // legacy string id.
        return Event.Build(EventCategory.Modified, toDocument.SpaceId)
            .Append("Runbook process for ")
            .AppendReference(runbook.Name, runbook.Id)
            .Append(" in ")
            .AppendReference(project.Name, project.Id)
            .Append(" was changed")
            .AlsoRelatesTo(toDocument.Id.ToLegacyStringId());
    }

    async Task<EventBuilder> ModifiedGitProcess(RunbookProcess toDocument, RunbookProcessGitId runbookProcessGitId, Project project, CancellationToken cancellationToken)
    {
        var runbookGitId = new RunbookGitId(runbookProcessGitId.ProjectId, runbookProcessGitId.GitRef, runbookProcessGitId.Slug);
        var runbook = await runbookDocumentStore.AsUserWithAllPermissions().GetAsync(runbookGitId, cancellationToken);
        // Here the runbook name and Git ref are plain text in the message, and no extra related id
        // is added.
        return Event.Build(EventCategory.Modified, toDocument.SpaceId)
            .Append($"Runbook process for {runbook.Name} on {runbookProcessGitId?.GitRef}")
            .Append(" in ")
            .AppendReference(project.Name, project.Id)
            .Append(" was changed");
    }
}
