/*
 * Rebuilds the variable snapshots held by a runbook snapshot whose runbooks are stored in the
 * database. Handle rejects Git-stored runbooks. It removes the snapshot's current project and
 * library variable set snapshots and clears their references. When the project's variables are in
 * Git, it moves the snapshot's Git reference to the tip of the default branch. It then takes fresh
 * variable set snapshots, stores an audit event and updates the snapshot. Removal saves through
 * the db context before any new snapshot is taken.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.RunbookSnapshots.MessageContracts;
using Octopus.Core.Features.RunbookSnapshots.Mapping;
using Octopus.Core.Features.Variables;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Spaces;
using Octopus.Git;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;

namespace Octopus.Core.Features.RunbookSnapshots
{
    class RefreshRunbookSnapshotVariablesCommandHandler : IHandleCommand<RefreshRunbookSnapshotVariablesCommand, RefreshRunbookSnapshotVariablesResponse>
    {
        readonly IOctopusQueryExecutor queryExecutor;
        readonly IEventStore eventStore;
        readonly Lazy<ISpacePartition> spacePartition;
        readonly IDocumentStore<RunbookSnapshot, string> runbookSnapshotStore;
        readonly IDocumentStore<Project, string> projectStore;
        readonly Lazy<IGitRepositoryFactory> gitRepositoryFactory;
        readonly IOctopusDbContextProvider dbContextProvider;
        readonly SnapshotSnapshotter.Factory snapshotSnapshotterFactory;

        public RefreshRunbookSnapshotVariablesCommandHandler(
            IOctopusQueryExecutor queryExecutor,
            IEventStore eventStore,
            Lazy<ISpacePartition> spacePartition,
            IDocumentStore<RunbookSnapshot, string> runbookSnapshotStore,
            IDocumentStore<Project, string> projectStore,
            Lazy<IGitRepositoryFactory> gitRepositoryFactory,
            IOctopusDbContextProvider dbContextProvider,
            SnapshotSnapshotter.Factory snapshotSnapshotterFactory)
        {
            this.queryExecutor = queryExecutor;
            this.eventStore = eventStore;
            this.spacePartition = spacePartition;
            this.runbookSnapshotStore = runbookSnapshotStore;
            this.projectStore = projectStore;
            this.gitRepositoryFactory = gitRepositoryFactory;
            this.dbContextProvider = dbContextProvider;
            this.snapshotSnapshotterFactory = snapshotSnapshotterFactory;
        }
        
        public async Task<RefreshRunbookSnapshotVariablesResponse> Handle(RefreshRunbookSnapshotVariablesCommand command, CancellationToken cancellationToken)
        {
            var runbookSnapshot = await runbookSnapshotStore.GetAsync(command.Id, cancellationToken);
            var project = await projectStore.GetAsync(runbookSnapshot.ProjectId.Value, cancellationToken);
            
            // Only the runbook location is checked here; a Git-persisted project whose runbooks
            // are still in the database gets past this check.
            if (project.PersistenceSettings.HasRunbooksInGit())
            {
                throw new DomainException("Updating variables for Runbook snapshots is not supported for Runbooks stored in Git.");
            }

            await RemoveCurrentVariableSetSnapshots(runbookSnapshot, cancellationToken);

            // Only when the variables themselves are in Git is the snapshot's Git reference
            // repointed at the default branch tip, so that the new variable snapshots can use that
            // commit.
            if (project.PersistenceSettings is GitPersistenceSettings gitPersistenceSettings &&
                gitPersistenceSettings.ConversionState.VariablesAreInGit)
            {
                var defaultBranch = gitPersistenceSettings.DefaultBranch;
                var gitRepository = await gitRepositoryFactory.Value.GetOrCreate(project.Id.ToProjectId(), cancellationToken);
                var gitCommit = await gitRepository.GetTipOfRef(defaultBranch, cancellationToken);
                // The snapshot may have no Git reference yet, so one is created first; otherwise
                // the two assignments below would dereference null.
                if (runbookSnapshot.GitReference == null)
                    runbookSnapshot.ChangeGitReference(new SnapshotGitReference());
                runbookSnapshot.GitReference.GitRef = defaultBranch.ToCanonicalName();
                runbookSnapshot.GitReference.VariablesGitCommit = gitCommit.Value;
            }
            // The snapshotter gets queryExecutor.AsUserWithAllPermissions() instead of the
            // executor as injected.
            var snapshotSnapshotter = snapshotSnapshotterFactory(queryExecutor.AsUserWithAllPermissions());
            // Any Git-persisted project gets a default-branch reference, even one whose variables
            // are not in Git; every other project gets a database reference.
            var projectReference = project.PersistenceSettings is GitPersistenceSettings
                ? GitProjectReference.ForDefaultBranch(project)
                : (ProjectReference)new DatabaseProjectReference(project);
            await snapshotSnapshotter.SnapshotVariableSets(projectReference, runbookSnapshot, cancellationToken);
            
            // store
            await eventStore.StoreAsync(Event.Build(
                    EventCategory.Modified,
                    spacePartition.Value.GetSpaceId<Event>())
                .Append("Variable snapshot for Runbook Snapshot ")
                .AppendReference(runbookSnapshot.Name, runbookSnapshot.Id)
                .Append(" of ")
                .AppendReference(project.Name, project.Id)
                .Append(" updated.")
                .ForModel(runbookSnapshot), cancellationToken);
            // The audit event is stored before the snapshot update, the same order the modify
            // handler uses.
            await runbookSnapshotStore.Update(runbookSnapshot, cancellationToken);
            return new RefreshRunbookSnapshotVariablesResponse(runbookSnapshot.ToRunbookSnapshotResource());
        }
        
        /// <summary>
        /// The removal helpers must run before the snapshot's references are cleared, since they
        /// receive the ids to remove from the snapshot.
        /// </summary>
        async Task RemoveCurrentVariableSetSnapshots(RunbookSnapshot runbookSnapshot, CancellationToken cancellationToken)
        {
            // Remove orphaned VariableSnapshots for Project VariableSet
            await SnapshotVariablesCommonActions.RemoveOrphanedProjectVariableSnapshots(queryExecutor, runbookSnapshot.FrozenProjectVariableSetId, cancellationToken);
            // Clears the snapshot's project variable set snapshot reference once the orphaned
            // project variable snapshots have been removed.
            runbookSnapshot.ProjectVariableSetSnapshotId = string.Empty;
            // Remove orphaned VariableSnapshots for Library VariableSets 
            await SnapshotVariablesCommonActions.RemoveOrphanedLibraryVariableSnapshots(queryExecutor, runbookSnapshot.LibraryVariableSetSnapshots.Select(x => x.VariableSetSnapshotId), cancellationToken);
            // The Select above is enumerated by the removal call before the list is replaced; if
            // these steps were swapped, no library ids would be passed.
            runbookSnapshot.LibraryVariableSetSnapshots = [];
            // Saving here commits the context's pending changes before Handle looks up Git or
            // takes new snapshots.
            var dbContext = await dbContextProvider.GetAsync(cancellationToken);
            await dbContext.SaveChangesAsync(cancellationToken);
        }
    }
}
