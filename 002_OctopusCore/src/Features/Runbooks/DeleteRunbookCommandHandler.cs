/*
 * Deletes a runbook through either the database route or the version-controlled route. Each route
 * checks where the project keeps its runbooks and throws if it does not match. The database route
 * removes only the runbook. The Git route resolves the ref, sets the commit message, and removes
 * the runbook's snapshots before the runbook itself.
 */
using Octopus.Core.Extensions;
using Octopus.Core.Git;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.VersionControlSystemStorage;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Runbooks
{
    public class DeleteRunbookCommandHandler :
        IHandleCommand<DeleteRunbookInDatabaseCommand, DeleteRunbookInDatabaseResponse>,
        IHandleCommand<DeleteRunbookInGitCommand, DeleteRunbookInGitResponse>
    {
        readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        readonly IDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore;
        /// <summary>
        /// Used only by the Git route, to find and remove snapshots belonging to the deleted
        /// runbook.
        /// </summary>
        readonly IDocumentStore<RunbookSnapshot, string> runbookSnapshotDocumentStore;
        readonly IGitRefResolver gitRefResolver;
        readonly IGitTransactionMetadata gitTransactionMetadata;

        public DeleteRunbookCommandHandler(IReadOnlyDocumentStore<Project, string> projectDocumentStore, IDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore, IGitRefResolver gitRefResolver, IGitTransactionMetadata gitTransactionMetadata, IDocumentStore<RunbookSnapshot, string> runbookSnapshotDocumentStore)
        {
            this.projectDocumentStore = projectDocumentStore;
            this.runbookDocumentStore = runbookDocumentStore;
            this.gitRefResolver = gitRefResolver;
            this.gitTransactionMetadata = gitTransactionMetadata;
            this.runbookSnapshotDocumentStore = runbookSnapshotDocumentStore;
        }

        /// <summary>
        /// The runbook is loaded first because the project id comes from it, so the storage check
        /// happens only after the runbook is found.
        /// </summary>
        public async Task<DeleteRunbookInDatabaseResponse> Handle(DeleteRunbookInDatabaseCommand command, CancellationToken cancellationToken)
        {
            // The command's id value is wrapped as a database id, not a Git id.
            var runbook = await runbookDocumentStore.GetAsync(new RunbookDatabaseId(command.Id.Value), cancellationToken);
            var project = await projectDocumentStore.GetAsync(runbook.ProjectId.Value, cancellationToken);
            project.ThrowNonVersionControlledRouteErrorIfRunbooksInGit();

            // The removal is committed together with the enclosing unit of work.
            await runbookDocumentStore.Remove(runbook, cancellationToken);

            return new DeleteRunbookInDatabaseResponse();
        }

        public async Task<DeleteRunbookInGitResponse> Handle(DeleteRunbookInGitCommand command, CancellationToken cancellationToken)
        {
            var project = await projectDocumentStore.GetAsync(command.ProjectId.Value, cancellationToken);
            // Runbooks kept in the database must not be deleted through the version-controlled route.
            project.ThrowVersionControlledRouteErrorIfRunbooksInDatabase();

            // The ref is resolved once, so the runbook read and the commit use the same ref.
            var gitRef = await gitRefResolver.Resolve(command.ProjectId, command.GitRef, cancellationToken);
            // The message falls back to "Delete runbook" when no change description is given, and
            // it is set before any removal is queued.
            gitTransactionMetadata.SetCommitMessage(command.ChangeDescription ?? "Delete runbook");
            // The Git id combines the project, the resolved ref and the runbook id value.
            var runbook = await runbookDocumentStore.GetAsync(new RunbookGitId(command.ProjectId, gitRef, command.Id.Value), cancellationToken);

            // Snapshots are loaded before deletion because they are removed along with the runbook
            // in the same unit of work.
            var runbookSnapshots = await runbookSnapshotDocumentStore.Query()
                .Where(x => x.RunbookId == runbook.Id.ToLegacyStringId())
                .ToListAsync(cancellationToken);
            // Snapshots are matched on the runbook's legacy string id; if none match, nothing is
            // removed here.
            foreach (var runbookSnapshot in runbookSnapshots)
                await runbookSnapshotDocumentStore.Remove(runbookSnapshot, cancellationToken);

            // The runbook goes after its snapshots, so each related snapshot removal is queued
            // first.
            await runbookDocumentStore.Remove(runbook, cancellationToken);

            return new DeleteRunbookInGitResponse();
        }
    }
}
