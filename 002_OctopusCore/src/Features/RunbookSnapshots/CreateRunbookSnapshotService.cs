/*
 * Builds, validates, stores and optionally publishes a runbook snapshot. CreateSnapshot loads the
 * project and runbook and allocates an id. It then builds an empty snapshot model and chooses a
 * project reference from the kind of process identifier. The snapshotting step fills in the
 * process, variable sets, template version and Git reference. After that, the name is validated,
 * variables are loaded, package versions are checked and the Git resource rule is applied. The
 * same mutable RunbookSnapshot object is passed through every step, and the order matters:
 * variable loading needs the process returned by the snapshotting step, and the Git resource rule
 * needs those variables.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Octopus.Core.Features.ProjectTemplates;
using Octopus.Core.Features.Projects.Releases;
using Octopus.Core.Features.Tags;
using Octopus.Core.Git.Repositories;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ProjectTemplates.Snapshot;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Security.Permissions;
using Octopus.Git;
using CalvaDor.MessageContracts;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using Octopus.Variables;
using Octopus.Variables.Special;
using Serilog;

namespace Octopus.Core.Features.RunbookSnapshots
{
    public class CreateRunbookSnapshotService : ICreateRunbookSnapshotService
    {
        readonly IOctopusPrincipalInternal octopusPrincipal;
        readonly IOctopusQueryExecutor queryExecutor;
        readonly IEventStore eventStore;
        readonly IDocumentStore<RunbookSnapshot, string> runbookSnapshotStore;
        readonly  IDocumentStore<Runbook, RunbookIdentifier> runbookStore;
        readonly IDocumentStore<Project, string> projectStore;
        /// <summary>
        /// Lazy defers resolving these until .Value is first read; the repository factory is read
        /// only when the project's variables are in Git, while the rule is read on every
        /// CreateSnapshot call.
        /// </summary>
        readonly System.Lazy<IGitRepositoryFactory> gitRepositoryFactory;
        readonly System.Lazy<GitResourceReferencesMustBeSpecifiedRule> gitResourceReferencesMustBeSpecifiedRule;
        readonly IDocumentStore<ProjectVariables, VariableSetIdentifier> projectVariablesStore;
        readonly SpecialVariableCollector specialVariableCollector;
        readonly TagTesterFactory tagTesterFactory;
        readonly IReadOnlyDocumentStore<ProjectGroup, string> projectGroupDocumentStore;
        readonly ILogger logger;
        /// <summary>
        /// Factory delegate, invoked once per snapshot with an all-permissions query executor
        /// rather than stored as a ready snapshotter.
        /// </summary>
        readonly SnapshotSnapshotter.Factory snapshotSnapshotterFactory;
        readonly IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader;

        public CreateRunbookSnapshotService(
            IOctopusPrincipalInternal octopusPrincipal,
            IOctopusQueryExecutor queryExecutor,
            IEventStore eventStore,
            IDocumentStore<RunbookSnapshot, string> runbookSnapshotStore,
            IDocumentStore<Runbook, RunbookIdentifier> runbookStore,
            IDocumentStore<Project, string> projectStore,
            System.Lazy<IGitRepositoryFactory> gitRepositoryFactory,
            System.Lazy<GitResourceReferencesMustBeSpecifiedRule> gitResourceReferencesMustBeSpecifiedRule,
            IDocumentStore<ProjectVariables, VariableSetIdentifier> projectVariablesStore,
            SpecialVariableCollector specialVariableCollector,
            TagTesterFactory tagTesterFactory,
            IReadOnlyDocumentStore<ProjectGroup, string> projectGroupDocumentStore,
            Serilog.ILogger logger,
            SnapshotSnapshotter.Factory snapshotSnapshotterFactory,
            IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader)
        {
            this.octopusPrincipal = octopusPrincipal;
            this.queryExecutor = queryExecutor;
            this.eventStore = eventStore;
            this.runbookSnapshotStore = runbookSnapshotStore;
            this.runbookStore = runbookStore;
            this.projectStore = projectStore;
            this.gitRepositoryFactory = gitRepositoryFactory;
            this.gitResourceReferencesMustBeSpecifiedRule = gitResourceReferencesMustBeSpecifiedRule;
            this.projectVariablesStore = projectVariablesStore;
            this.logger = logger;
            this.specialVariableCollector = specialVariableCollector;
            this.tagTesterFactory = tagTesterFactory;
            this.projectGroupDocumentStore = projectGroupDocumentStore;
            this.snapshotSnapshotterFactory = snapshotSnapshotterFactory;
            this.projectTemplateSnapshotLoader = projectTemplateSnapshotLoader;
        }

        /// <summary>
        /// Returns the stored snapshot. bypassPermissionsForSnapshotCreate affects only the final
        /// store add; the publish step still asserts that the caller can update the runbook. The
        /// publish argument acts only as a switch, because its text is never read.
        /// </summary>
        public async Task<RunbookSnapshot> CreateSnapshot(RunbookIdentifier currentRunbookId,
                                                          RunbookProcessIdentifier currentRunbookProcessId,
                                                          ProjectId projectId,
                                                          string name,
                                                          string? notes,
                                                          IReadOnlyList<SelectedPackage>? selectedPackages,
                                                          IReadOnlyList<SelectedGitResource>? selectedGitResources,
                                                          string? publish,
                                                          bool bypassPermissionsForSnapshotCreate = false,
                                                          CancellationToken cancellationToken = default)
        {
            var project = await projectStore.GetAsync(projectId.Value, cancellationToken);
            var currentRunbook = await runbookStore.GetAsync(currentRunbookId, cancellationToken);
            // The id is allocated up front because the snapshot model's constructor requires it,
            // and later steps attach their results to that model.
            var runbookSnapshotId = await runbookSnapshotStore.AllocateId(cancellationToken);

            var newRunbookSnapshot = CreateRunbookSnapshotModel(runbookSnapshotId, project, currentRunbook, name, notes);
            // Chosen from the process identifier type, so a Git process id snapshots from its own
            // ref while a database id on a Git project uses the default branch.
            var projectReference = GetProjectReference(project, currentRunbookProcessId);

            // Mutates newRunbookSnapshot as a side effect and returns the snapshotted process,
            // which the variable loader, package check and Git resource rule all use below.
            var runbookProcess = await SnapshotProcessAndVariableSets(newRunbookSnapshot, currentRunbookProcessId, projectReference, cancellationToken);

            await RunbookSnapshotHandlerHelpers.ValidateSnapshotName(runbookSnapshotStore, newRunbookSnapshot, cancellationToken);

            var variableLoader = new ReleaseAndRunbookSnapshotCreationVariableLoader(specialVariableCollector,
                tagTesterFactory,
                projectVariablesStore,
                projectGroupDocumentStore,
                projectTemplateSnapshotLoader);
            // Receives the snapshot itself as well as the process, and the loaded variables are
            // needed by the Git resource rule that follows.
            var variables = await variableLoader.LoadForRunbook(projectReference,
                currentRunbook,
                runbookProcess,
                octopusPrincipal,
                queryExecutor,
                newRunbookSnapshot,
                cancellationToken);
            // Runs synchronously against the caller's selected packages; a null selection is
            // passed through as is.
            RunbookSnapshotHandlerHelpers.ValidateSnapshotPackageVersions(runbookProcess, newRunbookSnapshot, selectedPackages, tagTesterFactory, logger, cancellationToken);

            // Gets the caller's selected Git resources and the loaded variables, and applies its
            // result to the snapshot before the snapshot is stored.
            await gitResourceReferencesMustBeSpecifiedRule
                .Value
                .CheckAndApplyToRunbookSnapshot(project, runbookProcess, newRunbookSnapshot, selectedGitResources, variables, cancellationToken);

            // With the flag set, the add goes through an all-permissions view of the store;
            // otherwise the current principal's permissions govern it.
            if (bypassPermissionsForSnapshotCreate)
                await runbookSnapshotStore.AsUserWithAllPermissions().Add(newRunbookSnapshot, cancellationToken);
            else
                await runbookSnapshotStore.Add(newRunbookSnapshot, cancellationToken);

            // Audit event (after creating the snapshot we don't want things to fail as we'll be left without an audit event)
            var auditEvent = RunbookSnapshotHandlerHelpers.CreateAuditEvent(newRunbookSnapshot, currentRunbook, project, EventCategory.Created);
            // The Created event is written before any publishing, so a published snapshot has both
            // its Created and Published events.
            await eventStore.StoreAsync(auditEvent, cancellationToken);

            // Any non-blank value publishes: "yes" or "false" both do, while null, "" or "   "
            // skip publishing.
            if (!string.IsNullOrWhiteSpace(publish))
                await PublishRunbookSnapshot(newRunbookSnapshot, currentRunbook, project, cancellationToken);

            return newRunbookSnapshot;
        }

        /// <summary>
        /// The runbook id is routed through its legacy string form to produce the RunbookId type
        /// that the snapshot constructor takes.
        /// </summary>
        static RunbookSnapshot CreateRunbookSnapshotModel(string id, Project project, Runbook runbook, string name, string? notes)
        {
            var snapshot = new RunbookSnapshot(id, project.SpaceId, name, project.Id.ToProjectId(), runbook.Id.ToLegacyStringId().ToRunbookId(), notes);
            return snapshot;
        }

        /// <summary>
        /// Requires update access to the runbook even when snapshot creation bypassed permissions.
        /// It points the runbook's published snapshot at this one, saves the runbook and records a
        /// Published audit event.
        /// </summary>
        async Task PublishRunbookSnapshot(RunbookSnapshot runbookSnapshot, Runbook runbook, Project project, CancellationToken cancellationToken)
        {
            var accessChecker = queryExecutor.GetAccessChecker<Runbook>();
            accessChecker.AssertCanUpdate(runbook);

            runbook.ChangePublishedRunbookSnapshotId(runbookSnapshot.Id);
            await runbookStore.Update(runbook, cancellationToken);

            // Audit event (we want this to fail and rollback by design. Changes to snapshot will not be persisted unless auditing succeeds)
            var auditEvent = RunbookSnapshotEventBuilder.BuildRunbookSnapshotPublishedEvent(runbookSnapshot.SpaceId, project, runbook, runbookSnapshot);
            await eventStore.StoreAsync(auditEvent, cancellationToken);
        }

        async Task<RunbookProcess> SnapshotProcessAndVariableSets(RunbookSnapshot runbookSnapshot, RunbookProcessIdentifier runbookProcessIdentifier, ProjectReference projectReference, CancellationToken cancellationToken)
        {
            // The all-permissions executor lets the process and variable sets be read in full
            // regardless of what the calling user may see.
            var snapshotter = snapshotSnapshotterFactory(queryExecutor.AsUserWithAllPermissions()!);

            var process = await snapshotter.SnapshotRunbookProcess(
                runbookSnapshot,
                runbookProcessIdentifier,
                cancellationToken);

            // The ids of the snapshotted process template variable sets are stored on the
            // snapshot, replacing any value already there.
            runbookSnapshot.ProcessTemplateVariableSetSnapshotIds = await snapshotter.SnapshotProcessTemplateVariableSetsForRunbookProcess(runbookProcessIdentifier,
                runbookSnapshot.SpaceId,
                cancellationToken);

            await snapshotter.SnapshotVariableSets(projectReference, runbookSnapshot, cancellationToken);

            // Only projects created from a project template record a template version. The version
            // is resolved through the upgrade constraint and is combined with the template slug.
            if (projectReference.Project.ProjectTemplateDetails != null)
            {
                var version = await projectTemplateSnapshotLoader.LoadProjectTemplateVersionResolvedByUpgradeConstraint(projectReference, cancellationToken);
                var identifier = new ProjectTemplateVersionIdentifier(projectReference.Project.ProjectTemplateDetails.Slug, version.Version);
                runbookSnapshot.ChangeProjectTemplateVersionId(identifier);
            }

            //the snapshot should include the git reference and git commit the project was at when it was snapshotted
            if (projectReference.Project.PersistenceSettings is GitPersistenceSettings gitPersistenceSettings && gitPersistenceSettings.ConversionState.VariablesAreInGit)
            {
                var repo = await gitRepositoryFactory.Value.GetOrCreate(projectReference.Id, cancellationToken);

                var defaultBranch = gitPersistenceSettings.DefaultBranch;
                // A Git process identifier uses its own ref; a database identifier falls back to
                // the default branch. For example, a process id on a feature branch records that
                // branch's tip, while a database process id records the default branch's tip.
                var gitRef = runbookProcessIdentifier is RunbookProcessGitId g ? g.GitRef : defaultBranch;

                //we know the git commit for variables, but not for the runbook process yet. That gets loaded later in ReleaseAndRunbookSnapshotCreationVariableLoader.LoadForRunbook
                var commit = await repo.GetTipOfRef(gitRef, cancellationToken);
                // VariablesGitCommit is always set here, but GitCommit is set only for Git process
                // identifiers. A snapshot of a database process therefore has a null GitCommit,
                // which the delete handler's Git check relies on to tell the two apart.
                runbookSnapshot.ChangeGitReference(new SnapshotGitReference
                {
                    GitRef = gitRef.ToCanonicalName(),
                    VariablesGitCommit = commit.Value,
                    GitCommit = runbookProcessIdentifier is RunbookProcessGitId ? commit.Value : null
                });
            }

            // Update needed to make sure that changes to the variables store are transactional with the rest of the snapshot stores
            await projectStore.AsUserWithAllPermissions().Update(projectReference.Project, cancellationToken);
            // The returned process is the snapshotted copy from the snapshotter, not a fresh load
            // from the process store.
            return process;
        }

        /// <summary>
        /// Maps the identifier type to a reference. A database id on a Git project gives that
        /// project's default branch and on other projects gives a database reference, while a Git
        /// id gives its own ref. Any other type, including null, which matches no type pattern,
        /// throws ArgumentException.
        /// </summary>
        public static ProjectReference GetProjectReference(Project project, RunbookProcessIdentifier processIdentifier)
        {
            switch (processIdentifier)
            {
                case RunbookProcessDatabaseId:
                    return project.PersistenceSettings is GitPersistenceSettings ? GitProjectReference.ForDefaultBranch(project) : new DatabaseProjectReference(project);
                case RunbookProcessGitId gitId:
                    return new GitProjectReference(project, gitId.GitRef);
            }

            throw new System.ArgumentException("RunbookProcessIdentifier is not a valid type");
        }
    }
}
