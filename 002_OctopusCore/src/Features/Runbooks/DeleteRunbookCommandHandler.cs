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
    /// <summary>
    /// Deletes a runbook either from the database or from a version-controlled project. Each route
    /// rejects projects whose runbooks are stored the other way.
    /// </summary>
    public class DeleteRunbookCommandHandler :
        IHandleCommand<DeleteRunbookInDatabaseCommand, DeleteRunbookInDatabaseResponse>,
        IHandleCommand<DeleteRunbookInGitCommand, DeleteRunbookInGitResponse>
    {
        readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        readonly IDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore;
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

        public async Task<DeleteRunbookInDatabaseResponse> Handle(DeleteRunbookInDatabaseCommand command, CancellationToken cancellationToken)
        {
            var runbook = await runbookDocumentStore.GetAsync(new RunbookDatabaseId(command.Id.Value), cancellationToken);
            var project = await projectDocumentStore.GetAsync(runbook.ProjectId.Value, cancellationToken);
            // Runbooks kept in version control must not be deleted through the database route.
            project.ThrowNonVersionControlledRouteErrorIfRunbooksInGit();

            // Marked part of a larger transaction, so the removal is committed together with the
            // enclosing unit of work.
            await runbookDocumentStore.Remove(runbook, cancellationToken, isPartOfLargerTransaction: true);

            return new DeleteRunbookInDatabaseResponse();
        }

        public async Task<DeleteRunbookInGitResponse> Handle(DeleteRunbookInGitCommand command, CancellationToken cancellationToken)
        {
            // The commit id arrives in canonical ref form and keys both the runbook and the
            // project lookups on the same ref.
            var gitRef = GitRef.FromCanonicalGitRef(command.CommitId);
            var runbook = await runbookDocumentStore.GetAsync(new RunbookGitId(command.BasePath, gitRef, command.Id.Value), cancellationToken);

            var gitId = new ProjectGitId(command.BasePath, gitRef, command.ProjectId.Value);
            // The ref is resolved before the project is read so the read and the later commit use
            // the same participating commit.
            await gitRefResolver.ResolveParticipatingCommitId(gitTransactionMetadata.RequiredSpaceId, gitId, gitRef, cancellationToken);
            var project = await projectDocumentStore.GetAsync(gitId, cancellationToken);
            project.ThrowNonVersionControlledRouteErrorIfRunbooksInGit();

            // Snapshots are loaded before deletion because they are removed along with the runbook
            // and must be part of the same commit.
            var runbookSnapshots = (await runbookSnapshotDocumentStore.GetManyAsync([.. runbook.RunbookSnapshotIds], cancellationToken)).ToList();
            // Project, runbook and snapshots are all registered for the commit before any removal
            // happens.
            await gitTransactionMetadata.ResolveCommitsForConfigurationObjects([project, runbook, .. runbookSnapshots], cancellationToken)!;
            foreach (var runbookSnapshot in runbookSnapshots)
                await runbookSnapshotDocumentStore.Remove(runbookSnapshot, cancellationToken, isPartOfLargerTransaction: true);

            // The runbook is removed after its snapshots so nothing points at a missing runbook
            // mid-transaction.
            await runbookDocumentStore.Remove(runbook, cancellationToken, isPartOfLargerTransaction: true);

            return new DeleteRunbookInGitResponse();
        }
    }
}
