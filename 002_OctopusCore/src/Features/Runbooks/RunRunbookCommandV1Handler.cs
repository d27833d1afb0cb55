/*
 * Runs snapshots of database-stored runbooks through the version 1 command. When the command names
 * a project, the project is loaded and rejected if its runbooks live in Git. The command's fields
 * then go directly to RunbookRunCreator, which picks the snapshot either by name or id or as the
 * default. No snapshot is created here, unlike the Git path. Each created run is mapped to a
 * resource for the response.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Runbooks.Mapping;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Orchestration.ServerTasks.Deploy;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using RunbookId = Octopus.Core.Model.Projects.RunbookDatabaseId;

namespace Octopus.Core.Features.Runbooks
{
    internal class RunRunbookCommandV1Handler : IHandleCommand<RunRunbookCommandV1, RunRunbookResponseV1>
    {
        /// <summary>
        /// Depends on the concrete RunbookRunCreator type rather than an interface.
        /// </summary>
        readonly RunbookRunCreator runbookRunCreator;
        readonly IReadOnlyDocumentStore<Project, string> projectStore;

        public RunRunbookCommandV1Handler(
            RunbookRunCreator runbookRunCreator,
            IReadOnlyDocumentStore<Project, string> projectStore)
        {
            this.runbookRunCreator = runbookRunCreator;
            this.projectStore = projectStore;
        }

        public async Task<RunRunbookResponseV1> Handle(RunRunbookCommandV1 command, CancellationToken cancellationToken)
        {
            // ProjectId is optional; without it the project stays null and the Git check below is
            // skipped entirely.
            var project = command.ProjectId is not null ? await projectStore.GetAsync(command.ProjectId.Value, cancellationToken) : null;
            if (project is not null && project.PersistenceSettings.HasRunbooksInGit())
                throw new DomainException("Running Runbook snapshots is not supported for Runbooks stored in Git.");

            // The runbook value is wrapped as a database id through the alias; arguments are
            // positional, so their order must match Create's parameters.
            var runbookRuns = await runbookRunCreator.Create(
                new RunbookId(command.RunbookId.Value),
                command.GetEnvironmentIds(),
                cancellationToken,
                command.ForcePackageDownload,
                command.UseDefaultSnapshot,
                command.UseGuidedFailure,
                command.DebugMode,
                command.Priority,
                command.FailTargetDiscovery,
                command.RunbookSnapshotNameOrId,
                command.Comments,
                command.GetTenantIds(),
                command.QueueTime,
                command.QueueTimeExpiry,
                command.TenantTagNames,
                command.SpecificMachineIds,
                command.ExcludedMachineIds,
                command.SkipActions,
                command.FormValues,
                changeRequestSettings: command.ChangeRequestSettings);

            // Created runs are mapped to resources in the order Create returned them.
            return new RunRunbookResponseV1(runbookRuns.Select(r => r.ToRunbookRunResource()).ToArray());
        }
    }
}
