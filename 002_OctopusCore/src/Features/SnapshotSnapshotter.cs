/*
 * Freezes versioned copies of deployment processes, runbook processes and variable sets, so that a
 * release or runbook snapshot keeps pointing at the state it was created from. Each public method
 * follows one of two paths. If the parent already stores a frozen id, it loads that record.
 * Otherwise it loads the current live record, expands process template steps, and either reuses
 * the newest frozen copy for the same owner when nothing changed or inserts a new one. A new or
 * reused id is written back onto the parent in memory; nothing here saves the parent.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.ProcessTemplates;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Features.Projects.Releases;
using Octopus.Core.Features.ProcessTemplates;
using Octopus.Core.Features.ProjectTemplates;
using Octopus.Core.Features.Variables;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Spaces;
using Octopus.TinyTypes;
using Octopus.Variables;
using LibraryVariableSetSnapshot = Octopus.Core.Model.Projects.LibraryVariableSetSnapshot;
using Serilog;

namespace Octopus.Core.Features
{
    /// <summary>
    /// Builds frozen copies of processes and variable sets from live data and links their ids onto
    /// releases, runbooks and snapshots.
    /// </summary>
    public class SnapshotSnapshotter
    {
        /// <summary>
        /// Used for all relational queries, loads and inserts; its QueryContext is also handed to
        /// the document stores, so process reads share the same context.
        /// </summary>
        private readonly IOctopusQueryExecutor queryExecutor;
        private readonly IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> currentDeploymentProcessDocumentStore;
        private readonly IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> currentRunbookProcessDocumentStore;
        /// <summary>
        /// Read only when a Git project keeps its variables in Git; those variables are merged over
        /// the database variable set.
        /// </summary>
        private readonly IReadOnlyDocumentStore<ProjectVariables, VariableSetIdentifier> projectVariablesDocumentStore;
        private readonly IProcessTemplateStepExpander processTemplateStepExpander;
        private readonly IProcessTemplateVersionLoader processTemplateVersionLoader;
        private readonly IControlTypeRegistry controlTypeRegistry;
        private readonly IVariableTypeRegistry variableTypeRegistry;
        private readonly IVariableSnapshotSnapshotter variableSnapshotSnapshotter;
        private readonly IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader;
        private readonly ILogger logger;
        public SnapshotSnapshotter(
            IOctopusQueryExecutor queryExecutor,
            IReadOnlyDocumentStore<DeploymentProcess, DeploymentProcessIdentifier> currentDeploymentProcessDocumentStore,
            IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> currentRunbookProcessDocumentStore,
            IReadOnlyDocumentStore<ProjectVariables, VariableSetIdentifier> projectVariablesDocumentStore,
            IProcessTemplateStepExpander processTemplateStepExpander,
            IProcessTemplateVersionLoader processTemplateVersionLoader,
            IControlTypeRegistry controlTypeRegistry,
            IVariableTypeRegistry variableTypeRegistry,
            IVariableSnapshotSnapshotter variableSnapshotSnapshotter,
            IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader,
            ILogger logger)
        {
            this.queryExecutor = queryExecutor;
            this.currentDeploymentProcessDocumentStore = currentDeploymentProcessDocumentStore;
            this.currentRunbookProcessDocumentStore = currentRunbookProcessDocumentStore;
            this.projectVariablesDocumentStore = projectVariablesDocumentStore;
            this.processTemplateStepExpander = processTemplateStepExpander;
            this.processTemplateVersionLoader = processTemplateVersionLoader;
            this.controlTypeRegistry = controlTypeRegistry;
            this.variableTypeRegistry = variableTypeRegistry;
            this.variableSnapshotSnapshotter = variableSnapshotSnapshotter;
            this.projectTemplateSnapshotLoader = projectTemplateSnapshotLoader;
            this.logger = logger;
        }

        /// <summary>
        /// If the release already has a deployment process snapshot id, that frozen process is
        /// loaded and the release is left unchanged. Otherwise the current process is loaded and
        /// expanded, frozen or reused, and its id is set on the release.
        /// </summary>
        public async Task<DeploymentProcess> SnapshotDeploymentProcess(Release release, ProjectReference projectReference, CancellationToken cancellationToken)
        {
            using var activity = ActivitySources.Default.StartActivity("SnapshotDeploymentProcess", ActivityKind.Internal);
            activity?.SetTag("octopus.parameter.release", release.Id);
            activity?.SetTag("octopus.parameter.project", projectReference.Id);

            return await GetOrCreateSnapshot<DeploymentProcess, DeploymentProcessIdentifier>(
                release.ProjectDeploymentProcessSnapshotId is { } existingSnapshotId ? new DeploymentProcessDatabaseId(existingSnapshotId.ToLegacyStringId()) : null,
                async ct => await LoadExpandedDeploymentProcess(projectReference, ct),
                frozen => release.ChangeProjectDeploymentProcessSnapshotId(new DeploymentProcessDatabaseId(frozen.ToLegacyStringId())),
                cancellationToken);
        }

        /// <summary>
        /// Same get-or-create flow as for deployment processes, keyed by the runbook's
        /// FrozenRunbookProcessId. The id of a new or reused frozen process is cast to
        /// RunbookProcessDatabaseId and set on the runbook.
        /// </summary>
        public async Task<RunbookProcess> SnapshotRunbookProcess(RunbookSnapshot runbook, RunbookProcessIdentifier processId, CancellationToken cancellationToken)
        {
            using var activity = ActivitySources.Default.StartActivity("SnapshotRunbookProcess", ActivityKind.Internal);
            activity?.SetTag("octopus.parameter.runbook", runbook.Id);
            activity?.SetTag("octopus.parameter.runbook_process", processId.ToLegacyStringId());

            return await GetOrCreateSnapshot<RunbookProcess, RunbookProcessIdentifier>(
                runbook.FrozenRunbookProcessId,
                async ct => await LoadExpandedRunbookProcess(processId, ct),
                id => runbook.ChangeFrozenRunbookProcessId((RunbookProcessDatabaseId)id),
                cancellationToken);
        }

        /// <summary>
        /// Fills in the project variable set snapshot id and rebuilds the library variable set
        /// snapshot list on the parent snapshot. An existing project snapshot id is kept as it is.
        /// Library entries are reused only where they line up by position with the project's
        /// current included library sets.
        /// </summary>
        public async Task SnapshotVariableSets(ProjectReference projectReference, ISnapshot parentSnapshot, CancellationToken cancellationToken)
        {
            using var activity = ActivitySources.Default.StartActivity("SnapshotVariableSets", ActivityKind.Internal);
            activity?.SetTag("octopus.parameter.project", projectReference.Id);
            activity?.SetTag("octopus.parameter.snapshot", parentSnapshot.Id);
            logger.Information("Snapshotting variable sets for {ParentSnapshotId} ({ProjectId}) and  if they have changed", parentSnapshot.Id, projectReference.Id);

            // A null or empty stored id counts as having no snapshot, so the current project
            // variables are loaded and frozen or reused.
            var existingSnapshotId = parentSnapshot.ProjectVariableSetSnapshotId.IsNullOrEmpty() ? null : new VariableSetDatabaseId(parentSnapshot.ProjectVariableSetSnapshotId);
            await GetOrCreateVariableSetSnapshot(existingSnapshotId,
                async ct => await LoadProjectVariableSet(projectReference, ct),
                frozen => parentSnapshot.ProjectVariableSetSnapshotId = frozen.ToLegacyStringId(),
                cancellationToken);

            var libraryVariableSets = queryExecutor.LoadManyRequired<LibraryVariableSet, string>(projectReference.Project.IncludedLibraryVariableSetIds);
            logger.Debug("Project {ProjectId} references library variable sets {IncludedLibraryVariableSetIds}", projectReference.Id, projectReference.Project.IncludedLibraryVariableSetIds);
            var newLibraryVariableSetSnapshots = new List<LibraryVariableSetSnapshot>();
            // Matching is by index, not by id lookup. Example: the parent holds [A→s1, B→s2] and
            // the project now includes [A, C]. Index 0 matches A and loads s1. Index 1 finds C
            // against B, so it falls through and creates a snapshot for C. The result is [A→s1,
            // C→new].
            for (var i = 0; i < libraryVariableSets.Count; ++i)
            {
                var lvs = libraryVariableSets[i];
                logger.Debug("Snapshotting library variable set {LibraryVariableSetId} if it has changed", lvs.Id);
                if (i < parentSnapshot.LibraryVariableSetSnapshots.Count)
                {
                    var existingLibraryVariableSetSnapshot = parentSnapshot.LibraryVariableSetSnapshots[i];
                    // An entry at the same index for a different library set is ignored and not
                    // reused, even if it appears at another index.
                    if (existingLibraryVariableSetSnapshot!.LibraryVariableSetId == lvs.Id)
                    {
                        logger.Debug("Found an existing library variable set snapshot {ExistingSnapshotId} for library set {LibraryVariableSetId} on {ParentSnapshotId}", existingLibraryVariableSetSnapshot.VariableSetSnapshotId, lvs.Id, parentSnapshot.Id);
                        string? newSnapshotId = null;
                        // Because a non-null existing id is passed, the assign callback is not
                        // invoked on this path. newSnapshotId stays null, and the id of the loaded
                        // frozen set is used instead.
                        var variableSet = await GetOrCreateVariableSetSnapshot(new VariableSetDatabaseId(existingLibraryVariableSetSnapshot.VariableSetSnapshotId),
                            async ct => await LoadVariableSet(VariableSetDatabaseId.DeriveFromOwnerId(lvs.Id), ct),
                            s => newSnapshotId = s.ToLegacyStringId(),
                            cancellationToken);
                        var newLibraryVariableSet = new LibraryVariableSetSnapshot(lvs.Id, newSnapshotId ?? variableSet.Id.ToLegacyStringId());
                        newLibraryVariableSetSnapshots.Add(newLibraryVariableSet);
                        continue;
                    }
                }

                logger.Debug("Snapshot {ParentSnapshotId} does not yet have a library variable set snapshot for {LibraryVariableSetId}", parentSnapshot.Id, lvs.Id);
                string? lvsSnapshotId = null;
                // Passing null forces the live library variable set, located by deriving its id
                // from the library set's owner id, to be loaded and handed to the variable
                // snapshotter. The snapshotter may reuse an earlier frozen copy.
                var lvsSnapshot = await GetOrCreateVariableSetSnapshot(
                    null,
                    async ct => await LoadVariableSet(VariableSetDatabaseId.DeriveFromOwnerId(lvs.Id), ct),
                    s => lvsSnapshotId = s.ToLegacyStringId(),
                    cancellationToken);
                logger.Debug("Using {VariableSetSnapshotId} as the snapshot for library variable set {LibraryVariableSetId} on {ParentSnapshotId}", lvsSnapshotId, lvs.Id, parentSnapshot.Id);
                newLibraryVariableSetSnapshots.Add(new LibraryVariableSetSnapshot(lvs.Id, lvsSnapshotId ?? lvsSnapshot.Id.ToLegacyStringId()));
            }

            // The whole list is replaced. Entries for library sets the project no longer includes
            // are dropped, and the order follows the loaded library sets.
            parentSnapshot.LibraryVariableSetSnapshots = newLibraryVariableSetSnapshots;
        }

        /// <summary>
        /// Loads the deployment process twice. The unexpanded form is needed to find template steps
        /// and their references. The expanded form supplies the action ids those steps turned into.
        /// </summary>
        public async Task<List<string>> SnapshotProcessTemplateVariableSetsForDeploymentProcess(ProjectReference projectReference, CancellationToken cancellationToken)
        {
            var process = await LoadDeploymentProcess(projectReference, cancellationToken);
            var expandedProcess = await LoadExpandedDeploymentProcess(projectReference, cancellationToken);
            return await SnapshotProcessTemplateVariableSets(process, expandedProcess, projectReference.SpaceId, cancellationToken);
        }

        public async Task<List<string>> SnapshotProcessTemplateVariableSetsForRunbookProcess(RunbookProcessIdentifier processId, SpaceId spaceId, CancellationToken cancellationToken)
        {
            var process = await LoadRunbookProcess(processId, cancellationToken);
            var expandedProcess = await LoadExpandedRunbookProcess(processId, cancellationToken);

            return await SnapshotProcessTemplateVariableSets(process, expandedProcess, spaceId, cancellationToken);
        }

        /// <summary>
        /// For each V1 step that is a process template step, turns the template's parameters into a
        /// variable set and freezes it if required. Returns one snapshot id per step that produced
        /// any variables, so the list is empty when there are no template steps or none have
        /// parameters.
        /// </summary>
        async Task<List<string>> SnapshotProcessTemplateVariableSets(IProcess process, IProcess expandedProcess, SpaceId spaceId, CancellationToken cancellationToken)
        {
            // References are loaded for the unexpanded process. Each template step's id must match
            // exactly one of them further down.
            var processTemplateStepReferences = await processTemplateVersionLoader.LoadProcessTemplateStepReferences(process, spaceId, cancellationToken);
            var processTemplateVariableSetSnapshotIds = new List<string>();

            foreach (var step in process.GetV1Steps())
            {
                if (step.IsProcessTemplateStep())
                {
                    // The actions come from the expanded process and are filtered by the
                    // originating step's name. The parameters are then scoped to the actions the
                    // template step expanded into.
                    var actionIds = expandedProcess.GetAllResolvedActions().Where(a => a.IsFromProcessTemplateStep(step.Name)).Select(a => a.Id).ToArray();
                    // Single throws if no reference, or more than one, carries this step's id.
                    var template = processTemplateStepReferences.Single(p => p.ProcessTemplateStep.Id == step.Id).ProcessTemplateVersion;
                    // Space filtering is applied to the loaded template version before its
                    // parameters are snapshotted for this space and project.
                    template.FilterParametersToSpace(spaceId.Value);
                    var variables = template.SnapshotParameters(spaceId, process.GetProjectId(), actionIds, controlTypeRegistry, variableTypeRegistry);
                    // A template step whose parameters yield no variables contributes no id.
                    if (variables.Variables.Any())
                    {
                        string? snapshotId = null;
                        var snapshot = await variableSnapshotSnapshotter.SnapshotProcessTemplateVariableSetIfRequired(variables, cancellationToken);
                        processTemplateVariableSetSnapshotIds.Add(snapshotId ?? snapshot.Id.ToLegacyStringId());
                    }
                }
            }

            return processTemplateVariableSetSnapshotIds;
        }

        /// <summary>
        /// Generic get-or-create for documents that carry snapshot versions. With no existing id it
        /// loads the original and freezes or reuses it via SnapshotIfRequired, then reports the id
        /// through assignSnapshotId. With an existing id it only loads that record, and the
        /// callback is never called.
        /// </summary>
        async Task<TSnapshotted> GetOrCreateSnapshot<TSnapshotted, TKey>(
            TKey? existingId,
            Func<CancellationToken, Task<TSnapshotted>> loadOriginal,
            Action<TKey> assignSnapshotId,
            CancellationToken cancellationToken) where TSnapshotted : class, IHaveSnapshots<TKey>
        {
            // When TKey is a string, a blank or whitespace id is treated the same as null and
            // takes the create path.
            if (existingId is null || (existingId is string existingIdAsString && string.IsNullOrWhiteSpace(existingIdAsString)))
            {
                var original = await loadOriginal(cancellationToken);
                var snapshot = SnapshotIfRequired<TSnapshotted, TKey>(original);
                assignSnapshotId(snapshot.Id);
                return snapshot;
            }
            return queryExecutor.LoadRequired<TSnapshotted, TKey>(existingId);
        }

        /// <summary>
        /// Looks up the frozen record with the highest Version for the same owner. It creates a new
        /// snapshot when none exists or when the live record has changed since then; otherwise it
        /// returns that latest frozen record unchanged. Example: frozen versions 3 and 5 exist, so
        /// the live record is compared with version 5.
        /// </summary>
        TSnapshotted SnapshotIfRequired<TSnapshotted, TKey>(TSnapshotted snapshotted) where TSnapshotted : class, IHaveSnapshots<TKey>
        {
            var latest = queryExecutor.Query<TSnapshotted>()
                .Where(v => v.OwnerId == snapshotted.OwnerId)
                .Where(v => v.IsFrozen)
                .OrderByDescending(v => v.Version)
                .FirstOrDefault();

            if (latest == null)
            {
                logger.Debug("No existing snapshot found for {SnapshotType} with owner {OwnerId}, creating new snapshot", typeof(TSnapshotted).Name, snapshotted.OwnerId);
                return CreateSnapshot<TSnapshotted, TKey>(snapshotted);
            }

            if (snapshotted.HasChangedSinceLastSnapshot(latest))
            {
                logger.Debug("There have been changes since the last snapshot {SnapshotId} for {OwnerId}, creating new snapshot", latest.Id, snapshotted.OwnerId);
                return CreateSnapshot<TSnapshotted, TKey>(snapshotted);
            }

            logger.Debug("There have been no changes for {OwnerId}, so reusing the existing snapshot {SnapshotId}", snapshotted.OwnerId, latest.Id);
            return latest;
        }


        /// <summary>
        /// Variable set counterpart of GetOrCreateSnapshot. The freeze-or-reuse decision is
        /// delegated to the variable snapshotter and chosen by the loaded set's runtime type. An
        /// existing id only loads that frozen set, and the callback is not invoked.
        /// </summary>
        async Task<VariableSet> GetOrCreateVariableSetSnapshot(
            VariableSetIdentifier? existingId,
            Func<CancellationToken, Task<VariableSet>> loadOriginal,
            Action<VariableSetIdentifier> assignSnapshotId,
            CancellationToken cancellationToken)
        {
            using var getOrCreateActivity = ActivitySources.Default.StartActivity("GetOrCreateVariableSetSnapshot", ActivityKind.Internal);
            getOrCreateActivity?.SetTag("octopus.parameter.existing_id", existingId?.ToLegacyStringId());

            if (existingId == null)
            {
                var variableSet = await loadOriginal(cancellationToken);
                logger.Debug("Loaded original variable set {VariableSetId}", variableSet.Id);
                // Only ProjectVariables and LibraryVariables are accepted. Any other VariableSet
                // type throws an ArgumentException after the original has already been loaded.
                VariableSet newSnapshot = variableSet switch
                {
                    ProjectVariables projectVariableSet => await variableSnapshotSnapshotter.SnapshotProjectVariableSetIfRequired(projectVariableSet, cancellationToken),
                    LibraryVariables libraryVariableSet => await variableSnapshotSnapshotter.SnapshotLibraryVariableSetIfRequired(libraryVariableSet, cancellationToken),
                    _ => throw new ArgumentException("GetOrCreateVariableSetSnapshot only supports project and library variable sets")
                };
                logger.Information("Using snapshot {SnapshotId}", newSnapshot.Id);
                assignSnapshotId(newSnapshot.Id);
                return newSnapshot;
            }

            logger.Debug("Loading existing variable set snapshot {ExistingSnapshotId}", existingId);
            return queryExecutor.LoadRequired<VariableSet, VariableSetIdentifier>(existingId);
        }

        /// <summary>
        /// Makes a frozen copy with Snapshot() and inserts it. It then reloads the row by the
        /// copy's id, so callers receive the stored record rather than the in-memory copy.
        /// </summary>
        TSnapshotted CreateSnapshot<TSnapshotted, TKey>(TSnapshotted snapshotted) where TSnapshotted : class, IHaveSnapshots<TKey>
        {
            logger.Debug("Creating {SnapshotType} snapshot for {OwnerId}", typeof(TSnapshotted).Name, snapshotted.OwnerId);
            var snapshotOfSnapshotted = (TSnapshotted)snapshotted.Snapshot();
            // Insert and reload both run with all permissions, so creating the snapshot does not
            // depend on the permissions of the current query executor.
            queryExecutor.AsUserWithAllPermissions().Insert(snapshotOfSnapshotted);
            return queryExecutor.AsUserWithAllPermissions().LoadRequired<TSnapshotted, TKey>(snapshotOfSnapshotted.Id);
        }

        /// <summary>
        /// Loads the current deployment process and expands its process template steps. An unshared
        /// template becomes a DomainException whose message adds that existing releases still
        /// deploy, while the original exception is kept as the inner one.
        /// </summary>
        async Task<DeploymentProcess> LoadExpandedDeploymentProcess(ProjectReference projectReference, CancellationToken cancellationToken)
        {
            var process = await LoadDeploymentProcess(projectReference, cancellationToken);
            try
            {
                return await processTemplateStepExpander.Expand(process, cancellationToken);
            }
            catch (ProcessTemplateUnsharedException ex)
            {
                throw new DomainException(ex.Message + " Existing releases can still be deployed, but future releases can’t be deployed unless the template is removed from the process.", ex);
            }
        }

        async Task<DeploymentProcess> LoadDeploymentProcess(ProjectReference projectReference, CancellationToken cancellationToken)
        {
            // A project counts as templated only when both the template slug and its version
            // upgrade constraint are set. Its process is then built from the project template
            // instead of the stored deployment process.
            if (projectReference.ProjectTemplateSlug != null && projectReference.ProjectTemplateVersionUpgradeConstraint != null)
            {
                return await projectTemplateSnapshotLoader.LoadAsDeploymentProcessForTemplatedProject(projectReference, cancellationToken);
            }
            // Non-templated projects read the current process document by the project's
            // DeploymentProcessId, within the query executor's context.
            return await currentDeploymentProcessDocumentStore.WithQueryContext(this.queryExecutor.QueryContext).GetAsync(projectReference.DeploymentProcessId, cancellationToken);
        }

        /// <summary>
        /// Runbook counterpart of LoadExpandedDeploymentProcess, with a message about runbook
        /// snapshots added to the DomainException.
        /// </summary>
        async Task<RunbookProcess> LoadExpandedRunbookProcess(RunbookProcessIdentifier processId, CancellationToken cancellationToken)
        {
            var process = await LoadRunbookProcess(processId, cancellationToken);
            try
            {
                return await processTemplateStepExpander.Expand(process, cancellationToken);
            }
            catch (ProcessTemplateUnsharedException ex)
            {
                throw new DomainException(ex.Message + " Existing snapshots can still be run, but future snapshots can’t be run unless the template is removed from the process.", ex);
            }
        }

        /// <summary>
        /// Reads the live runbook process document within the query executor's query context, with
        /// no template expansion.
        /// </summary>
        async Task<RunbookProcess> LoadRunbookProcess(RunbookProcessIdentifier processId, CancellationToken cancellationToken)
        {
            return await currentRunbookProcessDocumentStore.WithQueryContext(this.queryExecutor.QueryContext).GetAsync(processId, cancellationToken);
        }

        async Task<VariableSet> LoadVariableSet(VariableSetDatabaseId variableSetId, CancellationToken cancellationToken)
        {
            return await queryExecutor.LoadRequiredAsync<VariableSet, VariableSetIdentifier>(variableSetId, cancellationToken);
        }

        /// <summary>
        /// Builds the variable set that gets frozen for a project in three steps. It loads the
        /// database variable set, merges in Git variables when the project keeps variables in Git,
        /// and adds templated project parameter values scoped to TemplatedProject. Later steps can
        /// replace variables from earlier ones through AddOrReplaceVariable.
        /// </summary>
        async Task<VariableSet> LoadProjectVariableSet(ProjectReference projectReference, CancellationToken cancellationToken)
        {
            var variableSet = await LoadVariableSet(projectReference.VariableSetDatabaseId, cancellationToken);
            if (variableSet == null) throw new EntityNotFoundException("Cannot load variable set for project");

            // Git variables are loaded with all permissions and override database variables that
            // AddOrReplaceVariable treats as the same.
            if (projectReference is GitProjectReference { VariablesAreInGit: true } gitReference)
            {
                logger.Debug("Merging in additional variables from Git for project {ProjectId}", projectReference.Id);
                var gitVariables = await projectVariablesDocumentStore.AsUserWithAllPermissions()
                    .GetAsync(gitReference.VariableSetGitId, cancellationToken);

                foreach (var gitVariable in gitVariables.Variables)
                {
                    variableSet.AddOrReplaceVariable(gitVariable);
                }
            }

            // The project associated to the project reference has been updated with the variables from the template.
            // We need to set the TemplatedProject scope and add the parameters to the variable collection.
            if (projectReference.Project.ProjectTemplateDetails is not null)
            {
                // Parameter values come from the project template, identified by slug and upgrade
                // constraint, and from the project's stored templated values for this space.
                var variables = await projectTemplateSnapshotLoader.LoadTemplatedProjectParameterValues(
                    projectReference.Project.ProjectTemplateDetails.Slug,
                    projectReference.Project.ProjectTemplateDetails.UpgradeConstraint,
                    projectReference.SpaceId,
                    projectReference.TemplatedProjectValuesId,
                    cancellationToken);

                // The collection is taken once before the loop, so scope resolution sees the
                // variables as they were after the Git merge. It does not include parameters added
                // in this loop.
                var existingVariables = variableSet.Variables.ToVariableCollection();
                foreach (var variable in variables)
                {
                    // Each expanded declaration gets a TemplatedProject scope of bool.TrueString,
                    // the string "True", so these values apply only in the templated project
                    // context.
                    var expandedVariableDeclarations =
                        variable.ExpandWithResolvedScopes(v => { v.SetScopeValue(ScopeField.TemplatedProject, new ScopeValue(bool.TrueString)); }, existingVariables);

                    // When scope expansion yields declarations, only those are added. Otherwise a
                    // duplicate of the parameter with the same TemplatedProject scope is added, so
                    // every parameter ends up with that scope either way.
                    if (expandedVariableDeclarations.Count > 0)
                    {
                        foreach (var expandedVariable in expandedVariableDeclarations)
                        {
                            variableSet.AddOrReplaceVariable(expandedVariable);
                        }

                        continue;
                    }

                    variableSet.AddOrReplaceVariable(variable.Duplicate(v => { v.SetScopeValue(ScopeField.TemplatedProject, new ScopeValue(bool.TrueString)); }));
                }
            }

            return variableSet;
        }

        /// <summary>
        /// Factory for an instance bound to a given query executor. All relational reads and
        /// inserts, and the query context passed to the document stores, then use that executor.
        /// </summary>
        public delegate SnapshotSnapshotter Factory(IOctopusQueryExecutor queryExecutor);
    }
}
