/*
 * Moves a version-controlled project's runbooks out of the database and into Git.
 * GetRunbooksToConvert picks the runbooks to convert by comparing each published snapshot's frozen
 * process with the live process. ConvertRunbooks then clones each runbook under a Git identity:
 * published runbooks come from their snapshot's frozen process, and drafts come from the live
 * process and are written as one batch. Every reference to the old database IDs is then repointed:
 * the migration history task, triggers, variable scopes and the project's provisioning runbooks.
 * Finally the database records are deleted and the project is marked as having its runbooks in
 * Git. A per-instance slug map gives a runbook converted both as published and as draft a single
 * Git identity.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Runbooks.Migration;
using Octopus.Core.Model;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects.ProjectTrigger;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.RelationalStorage.Caching;
using Octopus.Core.Serialization.Ocl.OclConverters;
using Octopus.Core.VersionControlSystemStorage;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using CalvaDor.MessageContracts.Git;
using Octopus.Shared.Util;
using Octopus.Variables;

namespace Octopus.Core.Features.Runbooks
{
    /// <summary>
    /// Stateful because of idSlugMap, so slugs handed out by one instance stay reserved for every
    /// later conversion that instance performs.
    /// </summary>
    public class RunbookToConvertToGitService : IRunbookToConvertToGitService
    {
        private readonly IDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore;
        private readonly IDocumentStore<RunbookSnapshot, string> runbookSnapshotDocumentStore;
        private readonly IDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore;
        private readonly IDocumentStore<ProjectTrigger, string> projectTriggerStore;
        private readonly IDocumentStore<ProjectVariables, VariableSetIdentifier> projectVariableStore;
        private readonly IDraftRunbookWriter draftRunbookWriter;
        private readonly IDocumentStore<Project, string> projectDocumentStore;
        private readonly IGitTransactionMetadata gitTransactionMetadata;
        private readonly IEventStore eventStore;
        /// <summary>
        /// Resolved only when UpdateHistory starts the migration task, so a conversion with no
        /// runbooks never creates the task service.
        /// </summary>
        private readonly Lazy<IGitMigrationServerTaskService> gitMigrationServerTaskService;
        private readonly IMediator mediator;
        private readonly ICloner cloner;
        /// <summary>
        /// Maps a runbook's legacy database ID to the slug chosen for it. The published and draft
        /// passes both read this map, so a runbook handled by both passes gets the same slug and
        /// therefore the same Git runbook and process IDs.
        /// </summary>
        private readonly Dictionary<string, string> idSlugMap = new Dictionary<string, string>();

        public RunbookToConvertToGitService(
            IDocumentStore<Runbook, RunbookIdentifier> runbookDocumentStore,
            IDocumentStore<RunbookSnapshot, string> runbookSnapshotDocumentStore,
            IDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessDocumentStore,
            IDraftRunbookWriter draftRunbookWriter,
            IDocumentStore<Project, string> projectDocumentStore,
            IDocumentStore<ProjectTrigger, string> projectTriggerStore,
            IMediator mediator,
            ICloner cloner,
            IGitTransactionMetadata gitTransactionMetadata,
            IEventStore eventStore,
            Lazy<IGitMigrationServerTaskService> gitMigrationServerTaskService,
            IDocumentStore<ProjectVariables, VariableSetIdentifier> projectVariableStore)
        {
            this.runbookDocumentStore = runbookDocumentStore;
            this.runbookSnapshotDocumentStore = runbookSnapshotDocumentStore;
            this.runbookProcessDocumentStore = runbookProcessDocumentStore;
            this.draftRunbookWriter = draftRunbookWriter;
            this.projectDocumentStore = projectDocumentStore;
            this.projectTriggerStore = projectTriggerStore;
            this.mediator = mediator;
            this.cloner = cloner;
            this.gitTransactionMetadata = gitTransactionMetadata;
            this.eventStore = eventStore;
            this.gitMigrationServerTaskService = gitMigrationServerTaskService;
            this.projectVariableStore = projectVariableStore;
        }

        /// <summary>
        /// Throws before any query if the project is not eligible. A runbook lands in the draft set
        /// if it was never published, or if its live process version is ahead of its snapshot.
        /// Every runbook with a snapshot lands in the published set, so an edited, published
        /// runbook appears in both sets.
        /// </summary>
        public async Task<RunbookConversionResult> GetRunbooksToConvert(Project project, CancellationToken cancellationToken)
        {
            CheckProjectStatus(project);

            // Ordering by name fixes the order in which slugs are assigned later, so when two
            // runbooks want the same slug, the one whose name sorts first keeps it.
            var allRunbooks = await runbookDocumentStore.Query()
                .Where(x => x.ProjectId == project.Id.ToProjectId())
                .OrderBy(x => x.Name)
                .ToListAsync(cancellationToken);

            var runbooksWithSnapshots = allRunbooks.Where(x => x.PublishedRunbookSnapshotId != null).ToList();
            var snapshotIds = runbooksWithSnapshots.Select(x => x.PublishedRunbookSnapshotId!).ToList();
            var snapshots = (await runbookSnapshotDocumentStore.GetManyAsync(snapshotIds, cancellationToken)).ToDictionary(x => x.Id);
            var frozenProcesses = await GetFrozenProcessesForSnapshots(snapshots, cancellationToken);
            var processes = await GetRunbookProcessesForRunbooks(runbooksWithSnapshots, cancellationToken);

            // For example, a snapshot frozen at process version 3 whose live process is now at
            // version 5 marks that runbook as updated. If both are at version 5, the runbook is
            // only converted from its snapshot.
            var updatedRunbooks = GetUpdatedRunbooks(frozenProcesses, processes);
            var runbooksToConvert = allRunbooks.Where(x => x.PublishedRunbookSnapshotId == null || updatedRunbooks.Contains(x.Id.ToLegacyStringId()))
                .ToList();
            // Passed in the order ConvertRunbooks reads them: published, then draft. The task ID
            // is empty because no migration has started yet.
            return new RunbookConversionResult(runbooksWithSnapshots, runbooksToConvert, string.Empty);
        }

        /// <summary>
        /// All three checks must pass: the project is stored in Git, its variables are already
        /// converted, and its runbooks are not yet converted. Later code casts PersistenceSettings
        /// to GitPersistenceSettings, relying on this check.
        /// </summary>
        static void CheckProjectStatus(Project project)
        {
            if (project.PersistenceSettings is not GitPersistenceSettings gitPersistenceSettings)
                throw new DomainException("Unable to convert project runbooks to Git: project not version controlled");
            if (!gitPersistenceSettings.ConversionState.VariablesAreInGit)
                throw new DomainException("Unable to convert project runbooks to Git: variables not converted");
            if (gitPersistenceSettings.ConversionState.RunbooksAreInGit)
                throw new DomainException("Unable to convert project runbooks to Git: project runbooks are already converted to Git");
        }

        /// <summary>
        /// Returns the legacy runbook IDs whose live process has a higher Version than the process
        /// frozen in their published snapshot. A frozen process with no matching live process
        /// (matched by RunbookId) stops the whole conversion with an exception.
        /// </summary>
        IReadOnlyList<string> GetUpdatedRunbooks(
            IReadOnlyDictionary<RunbookProcessIdentifier, RunbookProcess> frozenProcesses,
            IReadOnlyDictionary<string, RunbookProcess> processes)
        {
            var updatedRunbooks = new List<string>();
            foreach (var frozenProcess in frozenProcesses.Values)
            {
                if (!processes.TryGetValue(frozenProcess.RunbookId, out var process))
                    throw new Exception("Unable to find process for runbook " + frozenProcess.RunbookId);
                if (frozenProcess.Version < process.Version)
                    updatedRunbooks.Add(process.RunbookId);
            }

            return updatedRunbooks;
        }

        /// <summary>
        /// Pairs each database runbook with its Git clone. The original keeps its database ID and
        /// process ID, which later steps use to find the triggers, variables and records to update
        /// or delete.
        /// </summary>
        public record OriginalAndConvertedRunbooks(Runbook OriginalRunbook, Runbook GitRunbook);

        /// <summary>
        /// Eligibility is checked through GetRunbooksToConvert before any write. The commit message
        /// and branch are required only when there is something to convert. Even with nothing to
        /// convert, the project is still marked as converted, saved and logged, and the returned
        /// task ID stays empty.
        /// </summary>
        public async Task<RunbookConversionResult> ConvertRunbooks(
            SpaceId spaceId,
            ProjectId projectId,
            bool createBranch,
            string commitMessage,
            GitRef branch,
            CancellationToken cancellationToken)
        {
            var project = await projectDocumentStore.GetAsync(projectId.Value, cancellationToken);
            var runbooksToConvert = await GetRunbooksToConvert(project, cancellationToken);
            var serverTaskId = "";
            IReadOnlyList<OriginalAndConvertedRunbooks> createdPublishedRunbooks = Array.Empty<OriginalAndConvertedRunbooks>();
            IReadOnlyList<OriginalAndConvertedRunbooks> createdDraftRunbooks = Array.Empty<OriginalAndConvertedRunbooks>();
            if (runbooksToConvert.DraftRunbooks.Any() || runbooksToConvert.PublishedRunbooks.Any())
            {
                if (string.IsNullOrWhiteSpace(commitMessage))
                    throw new DomainException("Commit message is required if there are Runbooks to convert");
                if (string.IsNullOrWhiteSpace(branch?.Value))
                    throw new DomainException("Branch is required if there are Runbooks to convert");

                // CreateNewBranchFromDefault must run before anything is written to the branch,
                // because both conversions target it.
                if (createBranch)
                    await CreateNewBranchFromDefault(spaceId, project, branch, cancellationToken);

                var projectReference = new GitProjectReference(project, branch);

                // Set before either conversion so the Git writes that follow carry the caller's
                // commit message.
                gitTransactionMetadata.SetCommitMessage(commitMessage);

                // Published runbooks are converted first. CreateRunbookLookup keeps the first
                // entry per original ID, so for a runbook in both sets the published clone is the
                // one used in the later steps.
                createdPublishedRunbooks = await ConvertPublishedRunbooks(branch, projectReference, runbooksToConvert.PublishedRunbooks, cancellationToken);

                createdDraftRunbooks = await ConvertDraftRunbooks(branch, runbooksToConvert.DraftRunbooks, projectReference, cancellationToken);

                var uniqueRunbooksToConvert = CreateRunbookLookup(createdPublishedRunbooks, createdDraftRunbooks);
                serverTaskId = await UpdateHistory(spaceId, projectId, uniqueRunbooksToConvert, cancellationToken);

                await UpdateTriggers(uniqueRunbooksToConvert, cancellationToken);

                await UpdateSensitiveVariables(uniqueRunbooksToConvert, project.Id.ToProjectId(), cancellationToken);

                // Runs only after triggers and variables have been repointed to the Git IDs, since
                // those steps look records up by the database IDs being deleted here.
                await DeleteDbRunbookProcesses(uniqueRunbooksToConvert, cancellationToken);
                await DeleteDbRunbooks(uniqueRunbooksToConvert, cancellationToken);

                // Changes the project in memory only. It must stay before the project update
                // below, or the new provisioning references would not be saved.
                UpdateEphemeralEnvironmentRunbooks(project, uniqueRunbooksToConvert);
            }

            (project.PersistenceSettings as GitPersistenceSettings)?.ConversionState?.SetRunbooksAreInGitToTrue();
            await projectDocumentStore.Update(project, cancellationToken);

            await eventStore.StoreAsync(Event
                .Build(EventCategory.Comment, spaceId)
                .WithProjectId(projectId)
                .Append("Converted Runbooks to be stored in Git for project ")
                .AppendReference(project.Name, project.Id), cancellationToken);

            return new RunbookConversionResult(
                createdPublishedRunbooks.Select(x => x.GitRunbook).ToList(),
                createdDraftRunbooks.Select(x => x.GitRunbook).ToList(),
                serverTaskId);
        }

        /// <summary>
        /// Each provisioning reference is replaced only if it points at a runbook converted in this
        /// call. References to runbooks outside the lookup are left as they are.
        /// </summary>
        void UpdateEphemeralEnvironmentRunbooks(Project project, Dictionary<RunbookDatabaseId, OriginalAndConvertedRunbooks> uniqueRunbooksToConvert)
        {
            if (project.ProvisioningRunbookId != null)
                if (uniqueRunbooksToConvert.TryGetValue(new RunbookDatabaseId(project.ProvisioningRunbookId.Value), out var provision))
                    project.ChangeProvisioningRunbook(provision.GitRunbook);
            if (project.DeprovisioningRunbookId != null)
                if (uniqueRunbooksToConvert.TryGetValue(new RunbookDatabaseId(project.DeprovisioningRunbookId.Value), out var deprovision))
                    project.ChangeDeprovisioningRunbook(deprovision.GitRunbook);
        }

        /// <summary>
        /// Loads the project's variable set as the system runner, using the ID derived from the
        /// project ID. It swaps every variable whose RunbookProcess scope names a converted runbook
        /// for a copy whose scope lists the Git slug, then saves the whole set without auditing.
        /// </summary>
        async Task UpdateSensitiveVariables(
            Dictionary<RunbookDatabaseId, OriginalAndConvertedRunbooks> runbooksToConvert,
            ProjectId projectId,
            CancellationToken cancellationToken)
        {
            var projectVariables = await projectVariableStore.AsSystemRunner().GetAsync(VariableSetDatabaseId.DeriveFromProjectId(projectId), cancellationToken);

            var convertibleRunbookIds = runbooksToConvert.Keys.Select(k => k.Value).ToHashSet();

            foreach (var variable in projectVariables.Variables.Where(v => VariableUsesRunbookProcessScope(v, convertibleRunbookIds)))
            {
                var updatedVariable = UpdateVariablesRunbookProcessScope(variable, runbooksToConvert);
                projectVariables.ReplaceVariable(variable, updatedVariable);
            }

            await projectVariableStore.AsSystemRunner()
                .WithoutAuditing()
                .Update(projectVariables, cancellationToken);
        }

        static bool VariableUsesRunbookProcessScope(VariableDeclaration variable, IReadOnlySet<string> runbookIds)
        {
            // True only when the variable has a RunbookProcess scope and at least one scope entry
            // exactly matches a converted runbook's database ID.
            return variable.Scope.TryGetValue(ScopeField.RunbookProcess, out var scopeValue) && scopeValue.ToHashSet().Overlaps(runbookIds);
        }

        /// <summary>
        /// Returns the variable unchanged if it has no RunbookProcess scope. Otherwise each entry
        /// that matches a converted database ID, ignoring case, is replaced by that runbook's Git
        /// slug, and other entries are kept. For example, scope [A, B] with A converted to slug
        /// "restart-web" becomes ["restart-web", B].
        /// </summary>
        static VariableDeclaration UpdateVariablesRunbookProcessScope(
            VariableDeclaration variable,
            Dictionary<RunbookDatabaseId, OriginalAndConvertedRunbooks> runbooksToConvert)
        {
            if (!variable.Scope.TryGetValue(ScopeField.RunbookProcess, out var scopeValue))
                return variable;

            var values = scopeValue.ToList();
            
            //Deliberately not a .Select due to the updates in the loop
            foreach (var (dbRunbookId, originalAndConvertedRunbook) in runbooksToConvert)
            {
                // The Git clone always carries a RunbookGitId, because CreateGitCloneOfRunbook
                // sets one, so this cast holds for every entry in the lookup.
                var newRunbookGitId = (RunbookGitId)originalAndConvertedRunbook.GitRunbook.Id;
                values = values.Select(x => x.Equals(dbRunbookId.Value, StringComparison.OrdinalIgnoreCase)
                                         ? newRunbookGitId.Slug
                                         : x).ToList();
            }

            return variable.DuplicateWithId(vb => vb.Scope.Set(ScopeField.RunbookProcess, new ScopeValue(values)));
        }

        /// <summary>
        /// Combines both conversion lists and keeps one entry per original database ID. GroupBy
        /// keeps the source order, so when a runbook was converted both ways the published entry,
        /// listed first, is the one kept.
        /// </summary>
        static Dictionary<RunbookDatabaseId, OriginalAndConvertedRunbooks> CreateRunbookLookup(
            IReadOnlyList<OriginalAndConvertedRunbooks> createdPublishedRunbooks,
            IReadOnlyList<OriginalAndConvertedRunbooks> createdDraftRunbooks)
        {
            var allRunbooksToConvert = createdPublishedRunbooks.Union(createdDraftRunbooks);
            var distinctByOriginalRunbookId = allRunbooksToConvert.GroupBy(runbooks => (RunbookDatabaseId)runbooks.OriginalRunbook.Id);
            var uniqueRunbooksToConvert = distinctByOriginalRunbookId.ToDictionary(runbooks => runbooks.Key, runbooks => runbooks.First());
            return uniqueRunbooksToConvert;
        }

        /// <summary>
        /// Runbooks are converted one at a time, in name order, so slug assignment through
        /// GetUniqueSlug is deterministic.
        /// </summary>
        async Task<IReadOnlyList<OriginalAndConvertedRunbooks>> ConvertPublishedRunbooks(
            GitRef branch,
            ProjectReference project,
            IReadOnlyList<Runbook> publishedRunbooks,
            CancellationToken cancellationToken)
        {
            var createdRunbooks = new List<OriginalAndConvertedRunbooks>();
            foreach (var runbook in publishedRunbooks)
            {
                var created = await CreatePublishedRunbook(branch, runbook, cancellationToken);
                createdRunbooks.Add(new OriginalAndConvertedRunbooks(runbook, created));
            }

            return createdRunbooks;
        }

        /// <summary>
        /// Starts a migration server task that records old ID, new ID and name for each unique
        /// runbook. It returns the task's ID, which ConvertRunbooks hands back to the caller.
        /// </summary>
        async Task<string> UpdateHistory(SpaceId spaceId, ProjectId projectId, Dictionary<RunbookDatabaseId, OriginalAndConvertedRunbooks> runbooksToConvert, CancellationToken cancellationToken)
        {
            var runbookMigrations = runbooksToConvert.Values.Select(x => new RunbookMigration(
                x.OriginalRunbook.Id.ToLegacyStringId(),
                x.GitRunbook.Id.ToLegacyStringId(),
                x.OriginalRunbook.Name)).ToArray();
            return await gitMigrationServerTaskService.Value.StartTask(spaceId, projectId, runbookMigrations, cancellationToken);
        }

        /// <summary>
        /// Finds triggers by the old database runbook ID. Only triggers whose action is
        /// RunRunbookAction are repointed to the Git runbook's legacy ID; other trigger actions are
        /// left unchanged.
        /// </summary>
        async Task UpdateTriggers(Dictionary<RunbookDatabaseId, OriginalAndConvertedRunbooks> runbooksToConvert, CancellationToken cancellationToken)
        {
            foreach (var runbookIdAndEntity in runbooksToConvert)
            {
                var triggersForRunbook = projectTriggerStore.AsSystemRunner().Query()
                    .Where(t => t.RunbookId == runbookIdAndEntity.Key.Value);

                foreach (var trigger in triggersForRunbook)
                    if (trigger.Action is RunRunbookAction runRunbookAction)
                    {
                        //Don't need to check if the trigger enabled/disabled before updating as we aren't changing any attributes that affect deployment
                        runRunbookAction.ChangeRunbookId(runbookIdAndEntity.Value.GitRunbook.Id.ToLegacyStringId());
                        await projectTriggerStore.AsSystemRunner().WithoutAuditing().Update(trigger, cancellationToken);
                    }
            }
        }

        /// <summary>
        /// Drafts are cloned from the live process, not the snapshot, so unpublished edits carry
        /// over. All runbook and process pairs are collected first and passed to the draft writer
        /// in one call for the project reference's branch.
        /// </summary>
        async Task<IReadOnlyList<OriginalAndConvertedRunbooks>> ConvertDraftRunbooks(GitRef branch, IReadOnlyList<Runbook> draftRunbooks, GitProjectReference project, CancellationToken cancellationToken)
        {
            var runbookEntities = new List<RunbookWithProcess>();
            var runbooksWithIds = new List<OriginalAndConvertedRunbooks>();
            foreach (var runbook in draftRunbooks)
            {
                var uniqueSlug = GetUniqueSlug(runbook);
                var newRunbook = CreateGitCloneOfRunbook(runbook, branch, uniqueSlug);
                // Reads the live process through the runbook's own process ID. For a published
                // runbook this is not the snapshot's frozen process.
                var runbookProcess = await runbookProcessDocumentStore.GetAsync(new RunbookProcessDatabaseId(runbook.RunbookProcessId),
                    cancellationToken);
                var newProcess = CreateGitCloneOfRunbookProcess(runbookProcess, branch, uniqueSlug, newRunbook.Id);
                runbookEntities.Add(new RunbookWithProcess(newRunbook, newProcess));
                runbooksWithIds.Add(new OriginalAndConvertedRunbooks(runbook, newRunbook));
            }

            await draftRunbookWriter.WriteDraftRunbooks(
                project.Project,
                project.GitRef,
                runbookEntities,
                cancellationToken);
            return runbooksWithIds;
        }

        /// <summary>
        /// Saves the cloned runbook, then clones the process frozen in the runbook's published
        /// snapshot and links it to the new runbook ID. It passes the snapshot and the clone to
        /// PublishedGitRunbookPackageVersions.FillDefaultVersions and saves the result. The runbook
        /// is expected to have a published snapshot ID, which GetRunbooksToConvert ensures for this
        /// set.
        /// </summary>
        async Task<Runbook> CreatePublishedRunbook(
            GitRef gitBranch,
            Runbook runbook,
            CancellationToken cancellationToken)
        {
            var uniqueSlug = GetUniqueSlug(runbook);

            var newRunbook = CreateGitCloneOfRunbook(runbook, gitBranch, uniqueSlug);
            await runbookDocumentStore.WithoutAuditing().Add(newRunbook, cancellationToken);
            var snapshot = await runbookSnapshotDocumentStore.GetAsync(runbook.PublishedRunbookSnapshotId!, cancellationToken);
            var process = await runbookProcessDocumentStore.GetAsync(snapshot.FrozenRunbookProcessId, cancellationToken);

            var newProcess = CreateGitCloneOfRunbookProcess(process, gitBranch, uniqueSlug, newRunbook.Id);

            PublishedGitRunbookPackageVersions.FillDefaultVersions(snapshot, newProcess);

            await runbookProcessDocumentStore
                .WithoutAuditing()
                .Update(newProcess, cancellationToken);

            return newRunbook;
        }

        /// <summary>
        /// Clones the runbook so the original keeps its database ID for later lookup and deletion.
        /// The clone's Git ID is built from project, branch and slug, so the same slug on the same
        /// branch yields the same ID.
        /// </summary>
        Runbook CreateGitCloneOfRunbook(Runbook runbookToClone, GitRef gitBranch, string slug)
        {
            var gitId = new RunbookGitId(runbookToClone.ProjectId, gitBranch, slug);

            var runbookClone = cloner.Clone(runbookToClone);
            runbookClone.SetId(gitId);
            runbookClone.ChangeSlug(slug);

            return runbookClone;
        }

        /// <summary>
        /// Uses the same project, branch and slug as the runbook clone. It points RunbookId at the
        /// new Git runbook so the process no longer refers to the database runbook.
        /// </summary>
        RunbookProcess CreateGitCloneOfRunbookProcess(
            RunbookProcess runbookProcessToClone,
            GitRef gitBranch,
            string slug,
            RunbookIdentifier runbookId)
        {
            var gitId = new RunbookProcessGitId(runbookProcessToClone.ProjectId, gitBranch, slug);

            var runbookProcessClone = cloner.Clone(runbookProcessToClone);
            runbookProcessClone.SetId(gitId);
            runbookProcessClone.RunbookId = runbookId.ToLegacyStringId();

            return runbookProcessClone;
        }

        /// <summary>
        /// Keyed by process ID. GetUpdatedRunbooks reads only the values and matches them to live
        /// processes through each one's RunbookId.
        /// </summary>
        async Task<Dictionary<RunbookProcessIdentifier, RunbookProcess>> GetFrozenProcessesForSnapshots(
            Dictionary<string, RunbookSnapshot> snapshots,
            CancellationToken cancellationToken)
        {
            var frozenProcessIds = snapshots.Values.Select(x => x.FrozenRunbookProcessId).ToList();
            return (await runbookProcessDocumentStore.GetManyAsync(frozenProcessIds, cancellationToken))
                .ToDictionary(x => x.Id);
        }

        /// <summary>
        /// Keyed by RunbookId so a frozen process can be matched to the live process of the same
        /// runbook.
        /// </summary>
        async Task<Dictionary<string, RunbookProcess>> GetRunbookProcessesForRunbooks(
            List<Runbook> runbooks,
            CancellationToken cancellationToken)
        {
            var processIds = runbooks.Select(x => new RunbookProcessDatabaseId(x.RunbookProcessId)).ToList();
            return (await runbookProcessDocumentStore.GetManyAsync(processIds, cancellationToken)).ToDictionary(x => x.RunbookId);
        }
        
        /// <summary>
        /// Deletes the original database runbooks through the store's query executor. Each original
        /// must still carry a RunbookDatabaseId; otherwise an exception is thrown. Returns the
        /// number of runbooks deleted.
        /// </summary>
        async Task<int> DeleteDbRunbooks(
            IReadOnlyDictionary<RunbookDatabaseId, OriginalAndConvertedRunbooks> runbooksToDelete,
            CancellationToken cancellationToken)
        {
            var deleted = 0;
            var queryExecutor = await runbookDocumentStore.GetQueryExecutorAsync(cancellationToken);
            foreach (var runbook in runbooksToDelete.Values.Select(x=>x.OriginalRunbook).ToList())
            {
                if (runbook.Id is not RunbookDatabaseId)
                {
                    throw new InvalidOperationException($"Expected a RunbookDatabaseId, but got {runbook.Id} ({runbook.Id.GetType().Name})");
                }

                queryExecutor.Delete(runbook);
                deleted++;
            }

            return deleted;
        }

        /// <summary>
        /// Looks up the originals' live processes with TryGetManyAsync and removes each one it
        /// finds. Returns how many processes were removed.
        /// </summary>
        async Task<int> DeleteDbRunbookProcesses(
            IReadOnlyDictionary<RunbookDatabaseId, OriginalAndConvertedRunbooks> runbooksToDelete,
            CancellationToken cancellationToken)
        {
            var deleted = 0;

            var processIds = runbooksToDelete.Values.Select(x => new RunbookProcessDatabaseId(x.OriginalRunbook.RunbookProcessId)).ToList();
            var processesToDelete = (await runbookProcessDocumentStore.TryGetManyAsync(processIds, cancellationToken)).ToList();
            foreach (var processToDelete in processesToDelete)
            {
                await runbookProcessDocumentStore.Remove(processToDelete, cancellationToken, true);
                deleted++;
            }

            return deleted;
        }

        /// <summary>
        /// Branches from the project's default branch through a mediator command. The cast assumes
        /// Git persistence, which GetRunbooksToConvert has already checked.
        /// </summary>
        private async Task CreateNewBranchFromDefault(SpaceId spaceId, Project project, GitRef newBranch, CancellationToken cancellationToken)
        {
            var defaultBranch = ((GitPersistenceSettings)project.PersistenceSettings).DefaultBranch;
            var command = new CreateBranchCommandV2(
                spaceId,
                project.Id.ToProjectId(),
                newBranch.Value,
                defaultBranch);
            await mediator.Do<CreateBranchCommandV2, CreateBranchResponseV2>(command, cancellationToken);
        }

        /// <summary>
        /// Accepts only database runbooks. A slug already recorded for this ID is returned
        /// unchanged. Otherwise a slug is generated from the runbook's own slug, with the predicate
        /// rejecting any value already in idSlugMap, and the result is recorded for later calls.
        /// </summary>
        string GetUniqueSlug(Runbook runbook)
        {
            if (runbook.Id is not RunbookDatabaseId runbookDatabaseId)
            {
                throw new InvalidOperationException($"Expected a RunbookDatabaseId, but got {runbook.Id} ({runbook.Id.GetType().Name})");
            }

            //We need to track ids, because the runbooks may have the same name across projects and we don't want to lose that uniqueness
            if (idSlugMap.TryGetValue(runbook.Id.ToLegacyStringId(), out var uniqueSlug))
                return uniqueSlug;

            var initialSlug = runbook.Slug;
            var externalId = SlugGenerator.GenerateSlug(initialSlug, s => idSlugMap.Values.ToList().Any(x => s == x), 50);
            idSlugMap.TryAdd(runbook.Id.ToLegacyStringId(), externalId);
            return externalId;
        }
    }
}
