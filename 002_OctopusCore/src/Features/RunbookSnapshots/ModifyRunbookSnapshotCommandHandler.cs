/*
 * Updates an existing runbook snapshot stored in the database, then records an audit event and
 * saves it. Handle loads the snapshot first, then its project, and rejects the request if the
 * project's runbooks live in Git. It then loads the live runbook and its process, sets the new
 * name and notes, and validates the name and the selected package versions. It loads the variable
 * set for the runbook and passes it to the Git resource rule with the selected Git resources.
 * Last, it stores the audit event and updates the snapshot.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NuGet.Versioning;
using Octopus.Core.Features.Projects.Releases;
using Octopus.Core.Features.ProjectTemplates;
using Octopus.Core.Features.RunbookSnapshots.MessageContracts;
using Octopus.Core.Features.RunbookSnapshots.Mapping;
using Octopus.Core.Features.Tags;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Users;
using Octopus.Core.Model.Variables;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using CalvaDor.Extensibility.Mediator;
using Serilog;

namespace Octopus.Core.Features.RunbookSnapshots
{
    /// <summary>
    /// Almost every injected store and service is used in Handle, either directly or passed on to
    /// the helpers, the variable loader or the rule.
    /// </summary>
    class ModifyRunbookSnapshotCommandHandler : IHandleCommand<ModifyRunbookSnapshotCommand, ModifyRunbookSnapshotResponse>
    {
        readonly IEventStore eventStore;
        readonly IDocumentStore<Runbook, RunbookIdentifier> runbookStore;
        readonly IDocumentStore<RunbookSnapshot, string> runbookSnapshotStore;
        readonly IDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessStore;
        readonly IDocumentStore<Project, string> projectStore;
        readonly ILogger logger;
        readonly TagTesterFactory tagTesterFactory;
        /// <summary>
        /// Lazy, so the rule is only built when Handle reaches the Git resource step; if an earlier
        /// check throws, it is never constructed.
        /// </summary>
        readonly Lazy<GitResourceReferencesMustBeSpecifiedRule> gitResourceReferencesMustBeSpecifiedRule;
        readonly IOctopusPrincipalInternal octopusPrincipal;
        readonly IOctopusQueryExecutor queryExecutor;
        readonly IDocumentStore<ProjectVariables, VariableSetIdentifier> projectVariablesStore;
        readonly Octopus.Variables.Special.SpecialVariableCollector specialVariableCollector;
        readonly IReadOnlyDocumentStore<ProjectGroup, string> projectGroupDocumentStore;
        readonly IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader;

        public ModifyRunbookSnapshotCommandHandler(
            IEventStore eventStore,
            IDocumentStore<Runbook, RunbookIdentifier> runbookStore,
            IDocumentStore<RunbookSnapshot, string> runbookSnapshotStore,
            IDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessStore,
            IDocumentStore<Project, string> projectStore,
            ILogger logger,
            TagTesterFactory tagTesterFactory,
            Lazy<GitResourceReferencesMustBeSpecifiedRule> gitResourceReferencesMustBeSpecifiedRule,
            IOctopusPrincipalInternal octopusPrincipal,
            IOctopusQueryExecutor queryExecutor,
            IDocumentStore<ProjectVariables, VariableSetIdentifier> projectVariablesStore,
            Octopus.Variables.Special.SpecialVariableCollector specialVariableCollector,
            IReadOnlyDocumentStore<ProjectGroup, string> projectGroupDocumentStore,
            IProjectTemplateSnapshotLoader projectTemplateSnapshotLoader)
        {
            this.eventStore = eventStore;
            this.runbookStore = runbookStore;
            this.runbookSnapshotStore = runbookSnapshotStore;
            this.runbookProcessStore = runbookProcessStore;
            this.projectStore = projectStore;
            this.logger = logger;
            this.tagTesterFactory = tagTesterFactory;
            this.gitResourceReferencesMustBeSpecifiedRule = gitResourceReferencesMustBeSpecifiedRule;
            this.octopusPrincipal = octopusPrincipal;
            this.queryExecutor = queryExecutor;
            this.projectVariablesStore = projectVariablesStore;
            this.specialVariableCollector = specialVariableCollector;
            this.projectGroupDocumentStore = projectGroupDocumentStore;
            this.projectTemplateSnapshotLoader = projectTemplateSnapshotLoader;
        }

        public async Task<ModifyRunbookSnapshotResponse> Handle(ModifyRunbookSnapshotCommand command, CancellationToken cancellationToken)
        {
            // The snapshot comes first because the project, runbook and process are all found
            // through ids read from it.
            var existingRunbookSnapshot = await runbookSnapshotStore.GetAsync(command.Id.Value, cancellationToken);
            var project = await projectStore.GetAsync(existingRunbookSnapshot.ProjectId.Value, cancellationToken);
            // Git-stored runbooks are rejected before anything is loaded or changed beyond the
            // snapshot and project.
            if (project.PersistenceSettings.HasRunbooksInGit())
            {
                throw new DomainException(
                    "Modifying a Runbook snapshots is not supported for Runbooks stored in Git.");
            }

            // The runbook is looked up by database id, and its process through the runbook's
            // RunbookProcessId, so validation runs against the current process rather than the
            // snapshot's frozen one.
            var runbook = await runbookStore.GetAsync(new RunbookDatabaseId(existingRunbookSnapshot.RunbookId), cancellationToken);
            var runbookProcess = await runbookProcessStore.GetAsync(new RunbookProcessDatabaseId(runbook.RunbookProcessId), cancellationToken);

            // Name and notes are set in memory before validation so the name check reads the new
            // name; if any later check throws, Handle never reaches Update.
            existingRunbookSnapshot.ChangeName(command.Name);

            // update notes
            existingRunbookSnapshot.ChangeNotes(command.Notes);

            //validate name
            await RunbookSnapshotHandlerHelpers.ValidateSnapshotName(runbookSnapshotStore, existingRunbookSnapshot, cancellationToken);
            // validate packages
            RunbookSnapshotHandlerHelpers.ValidateSnapshotPackageVersions(runbookProcess, existingRunbookSnapshot, command.SelectedPackages, tagTesterFactory, logger, cancellationToken);

            // The project reference is built from the snapshot's FrozenRunbookProcessId, and here
            // it is used only to load variables for the Git resource rule.
            var projectReference = CreateRunbookSnapshotService.GetProjectReference(project, existingRunbookSnapshot.FrozenRunbookProcessId);
            var variableLoader = new ReleaseAndRunbookSnapshotCreationVariableLoader(specialVariableCollector, tagTesterFactory, projectVariablesStore, projectGroupDocumentStore, projectTemplateSnapshotLoader);
            var variableSet = await variableLoader.LoadForRunbook(
                projectReference,
                runbook,
                runbookProcess,
                octopusPrincipal,
                queryExecutor,
                existingRunbookSnapshot,
                cancellationToken);

            // The rule gets the loaded variable set together with command.SelectedGitResources, so
            // it runs only after all name and package checks have passed.
            await gitResourceReferencesMustBeSpecifiedRule.Value.CheckAndApplyToRunbookSnapshot(project, runbookProcess, existingRunbookSnapshot, command.SelectedGitResources, variableSet, cancellationToken);

            // create event
            var changesBuilder = RunbookSnapshotHandlerHelpers.CreateAuditEvent(existingRunbookSnapshot, runbook, project, EventCategory.Modified);

            // store
            await eventStore.StoreAsync(changesBuilder, cancellationToken);
            // The audit event is stored before the snapshot is updated, and the response is mapped
            // from the same in-memory snapshot.
            await runbookSnapshotStore.Update(existingRunbookSnapshot, cancellationToken);
            return new ModifyRunbookSnapshotResponse(existingRunbookSnapshot.ToRunbookSnapshotResource());
        }
    }
}
