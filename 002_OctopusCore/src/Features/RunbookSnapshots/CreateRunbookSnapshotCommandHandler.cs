/*
 * Creates a runbook snapshot for a project whose runbooks are stored in the database. The handler
 * first loads the project and refuses if the project is disabled or keeps its runbooks in Git. It
 * then loads the runbook and the process that runbook points at, and checks that the runbook
 * belongs to the command's project. The snapshot service builds and stores the snapshot, and the
 * handler maps the returned model to a resource for the response.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.RunbookSnapshots.Mapping;
using Octopus.Core.Features.RunbookSnapshots.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.RunbookSnapshots
{
    internal class CreateRunbookSnapshotCommandHandler : IHandleCommand<CreateRunbookSnapshotCommand, CreateRunbookSnapshotResponse>
    {
        readonly IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookStore;
        readonly IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessStore;
        readonly IReadOnlyDocumentStore<Project, string> projectStore;
        /// <summary>
        /// Does the snapshot building, storing, auditing and publishing; this handler only
        /// validates the request and gathers identifiers for it.
        /// </summary>
        readonly ICreateRunbookSnapshotService createRunbookSnapshotService;
        public CreateRunbookSnapshotCommandHandler(
            IReadOnlyDocumentStore<Runbook, RunbookIdentifier> runbookStore,
            IReadOnlyDocumentStore<RunbookProcess, RunbookProcessIdentifier> runbookProcessStore,
            IReadOnlyDocumentStore<Project, string> projectStore,
            ICreateRunbookSnapshotService createRunbookSnapshotService)
        {
            this.runbookStore = runbookStore;
            this.runbookProcessStore = runbookProcessStore;
            this.projectStore = projectStore;
            this.createRunbookSnapshotService = createRunbookSnapshotService;
        }

        /// <summary>
        /// Checks run in order (project enabled, not Git-backed, runbook in the same project)
        /// before the service is called, so a rejected request never allocates or stores a
        /// snapshot. The service is called without bypassing permissions, so the snapshot store's
        /// normal permission checks apply when it is added.
        /// </summary>
        public async Task<CreateRunbookSnapshotResponse> Handle(CreateRunbookSnapshotCommand command, CancellationToken cancellationToken)
        {
            var project = await GetEnabledProject(command, cancellationToken);

            // Currently, we will not support snapshot creation endpoint for Git Runbooks:
            // 1. Creating snapshot for Git Runbooks requires versioning the runbook process. We need to define how a Git Runbook and Process will version
            if (project.PersistenceSettings.HasRunbooksInGit())
                throw new DomainException("Creating independent Runbook snapshots is not supported for Runbooks stored in Git.");

            // Load source
            var runbook = await runbookStore.GetAsync(new RunbookDatabaseId(command.RunbookId.Value), cancellationToken);
            // The process id is taken from the loaded runbook, not from the command, so the
            // snapshot captures whichever process the runbook points at when this runs.
            var runbookProcess = await runbookProcessStore.GetAsync(new RunbookProcessDatabaseId(runbook.RunbookProcessId), cancellationToken);

            // Without this check, a runbook id from one project could be snapshotted under the
            // project id given in the command.
            if (runbook.ProjectId != command.ProjectId)
                throw new DomainException("Runbook snapshot project id must match the runbook project id.");

            // Create the RunbookSnapshot
            var runbookSnapshot = await createRunbookSnapshotService.CreateSnapshot(runbook.Id,
                runbookProcess.Id,
                command.ProjectId,
                command.Name,
                command.Notes,
                command.SelectedPackages,
                command.SelectedGitResources,
                command.Publish,
                bypassPermissionsForSnapshotCreate: false,
                cancellationToken: cancellationToken);

            // Returns only the mapped resource; the snapshot model itself stays inside the
            // handler.
            return new CreateRunbookSnapshotResponse(runbookSnapshot.ToRunbookSnapshotResource());
        }

        /// <summary>
        /// Loads the project from the command's project id and returns it only when it is enabled;
        /// a disabled project ends the request with a DomainException.
        /// </summary>
        async Task<Project> GetEnabledProject(CreateRunbookSnapshotCommand command, CancellationToken cancellationToken)
        {
            var project = await projectStore.GetAsync(command.ProjectId.Value, cancellationToken);

            if (project.IsDisabled)
                throw new DomainException("The project is disabled, so snapshots cannot be created.");

            return project;
        }
    }
}
