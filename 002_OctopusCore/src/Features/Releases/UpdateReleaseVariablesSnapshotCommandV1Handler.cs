/*
 * Handles the command that rebuilds a release's variable snapshots. It loads the release and
 * project, deletes the release's current project and library snapshots and commits that through
 * the database context. It works out the git ref for git-stored projects and records the tip
 * commit when variables live in git, then takes fresh snapshots. Last, it writes an audit event
 * and saves the release. The release object is changed throughout and only saved at the end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Variables;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Mapping.Mappings;
using Octopus.Core.Mapping.Mappings.ReleaseMappings;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Spaces;
using Octopus.Git;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Git;

namespace Octopus.Core.Features.Releases
{
    class UpdateReleaseVariablesSnapshotCommandV1Handler : IHandleCommand<UpdateReleaseVariablesSnapshotCommandV1, UpdateReleaseVariablesSnapshotResponseV1>
    {
        private readonly IEventStore eventStore;
        /// <summary>
        /// Lazy, so the space partition is resolved only when the audit event is built.
        /// </summary>
        private readonly Lazy<ISpacePartition> spacePartition;
        private readonly IDocumentStore<Project, string> projectDocumentStore;
        private readonly IDocumentStore<Release, ReleaseId> releaseDocumentStore;
        private readonly IOctopusQueryExecutor queryExecutor;
        private readonly IOctopusDbContextProvider dbContextProvider;
        /// <summary>
        /// Lazy, so a git repository factory is only resolved for projects whose variables are in
        /// git.
        /// </summary>
        private readonly Lazy<IGitRepositoryFactory> gitRepositoryFactory;
        private readonly SnapshotSnapshotter.Factory snapshotSnapshotterFactory;

        public UpdateReleaseVariablesSnapshotCommandV1Handler(IEventStore eventStore, 
            Lazy<ISpacePartition> spacePartition, 
            IDocumentStore<Project, string> projectDocumentStore, 
            IDocumentStore<Release, ReleaseId> releaseDocumentStore, 
            IOctopusQueryExecutor queryExecutor,
            Lazy<IGitRepositoryFactory> gitRepositoryFactory,
            IOctopusDbContextProvider dbContextProvider,
            SnapshotSnapshotter.Factory snapshotSnapshotterFactory)
        {
            this.eventStore = eventStore;
            this.spacePartition = spacePartition;
            this.projectDocumentStore = projectDocumentStore;
            this.releaseDocumentStore = releaseDocumentStore;
            this.queryExecutor = queryExecutor;
            this.gitRepositoryFactory = gitRepositoryFactory;
            this.dbContextProvider = dbContextProvider;
            this.snapshotSnapshotterFactory = snapshotSnapshotterFactory;
        }
        
        public async Task<UpdateReleaseVariablesSnapshotResponseV1> Handle(UpdateReleaseVariablesSnapshotCommandV1 command, CancellationToken cancellationToken)
        {
            var release = await releaseDocumentStore.GetAsync(command.ReleaseId, cancellationToken);
            var project = await projectDocumentStore.GetAsync(release.ProjectId.Value, cancellationToken);
            
            // Removal runs first, so the new snapshots replace the release's existing ones instead
            // of adding to them.
            await RemoveCurrentVariableSetSnapshots(release, cancellationToken);
            
            // Null for projects not persisted in git. The value decides both the commit lookup and
            // which ProjectReference is built below.
            var gitRef = GitRefForRelease(project, release);

            // Only projects whose variables have been converted to git record a commit. A git
            // project with database variables still gets a GitProjectReference below but keeps its
            // VersionControlReference as it was.
            if (project.PersistenceSettings is GitPersistenceSettings { ConversionState: { VariablesAreInGit: true } })
            {
                var repository = await gitRepositoryFactory.Value
                    .GetOrCreate(project.Id.ToProjectId(), cancellationToken);
                // Takes the current tip of the ref. Running the command again after new commits on
                // the same branch therefore records the newer commit.
                var gitCommit = await repository.GetTipOfRef(gitRef, cancellationToken);
                
                // A release with no reference gets a new empty one, so the two assignments below
                // have a target.
                if (release.VersionControlReference == null)
                    release.ChangeVersionControlReference(new SnapshotGitReference());
                release.VersionControlReference.GitRef = gitRef.ToCanonicalName();
                release.VersionControlReference.VariablesGitCommit = gitCommit.Value;
            }

            // The snapshotter is built over a query executor with all permissions.
            var snapshotter = snapshotSnapshotterFactory(queryExecutor.AsUserWithAllPermissions());
            
            // Example: a git project with ref main snapshots through GitProjectReference(project,
            // main), while a database project (gitRef null) uses DatabaseProjectReference.
            ProjectReference projectReference = gitRef is not null
                ? new GitProjectReference(project, gitRef)
                : new DatabaseProjectReference(project);
            await snapshotter.SnapshotVariableSets(projectReference, release, cancellationToken);

            await eventStore.StoreAsync<Release, ReleaseId>(Event.Build(EventCategory.Modified, spacePartition.Value.GetSpaceId())
                    .Append("Variable snapshot for release ")
                    .AppendReference(release.Version, release.Id)
                    .Append(" of ")
                    .AppendReference(project.Name, project.Id)
                    .Append(" updated.")
                    .ForModel(release),
                cancellationToken);

            // Saves the cleared snapshot fields, the git reference set above and whatever the
            // snapshotter set on the release.
            await releaseDocumentStore.Update(release, cancellationToken);
            
            return new UpdateReleaseVariablesSnapshotResponseV1(release.ToReleaseResource());
        }

        /// <summary>
        /// For each kind of snapshot, deletes the rows the release points to and then clears those
        /// pointers on the release.
        /// </summary>
        private async Task RemoveCurrentVariableSetSnapshots(Release release, CancellationToken cancellationToken)
        {
            await SnapshotVariablesCommonActions.RemoveOrphanedProjectVariableSnapshots(queryExecutor, release.ProjectVariableSetSnapshotId, cancellationToken);
            release.ProjectVariableSetSnapshotId = null;

            await SnapshotVariablesCommonActions.RemoveOrphanedLibraryVariableSnapshots(queryExecutor,
                release.LibraryVariableSetSnapshots.Select(x => x.VariableSetSnapshotId), cancellationToken);
            release.LibraryVariableSetSnapshots = new List<LibraryVariableSetSnapshot>();

            // Commits the pending deletions on the shared database context before the caller takes
            // new snapshots.
            var context = await dbContextProvider.GetAsync(cancellationToken);
            await context.SaveChangesAsync(cancellationToken);
        }

        /// <summary>
        /// Prefers a ref already stored on the release and falls back to the project's default
        /// branch. For example, a release recorded against a feature branch keeps that branch,
        /// while one without a recorded ref uses the default branch.
        /// </summary>
        private GitRef GitRefForRelease(Project project, Release release)
        {
            if (project.PersistenceSettings is GitPersistenceSettings gitPersistenceSettings)
            {
                if (release.VersionControlReference?.GitRef is not null)
                    return release.VersionControlReference.GitRef.ToGitRef();
                else
                    return gitPersistenceSettings.DefaultBranch;
            }

            return null;
        }
    }
}
