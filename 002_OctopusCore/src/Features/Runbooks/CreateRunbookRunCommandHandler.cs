/*
 * Starts a run of one specific runbook snapshot in one environment. It translates the command into
 * a RunRunbookCommandV1 and sends that through the mediator. The snapshot is loaded first so that
 * its project can stand in when the command names none. Projects that store runbooks in Git are
 * rejected before anything is sent, and the single run produced is returned.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Runbooks.MessageContracts;
using Octopus.Core.Model.Exceptions;
using Octopus.Core.Model.Projects;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;

namespace Octopus.Core.Features.Runbooks
{
    public class CreateRunbookRunCommandHandler : IHandleCommand<CreateRunbookRunCommand, CreateRunbookRunResponse>
    {
        private readonly IDocumentStore<RunbookSnapshot, string> snapshotStore;
        private readonly IDocumentStore<Project, string> projectStore;
        private readonly IMediator mediator;

        public CreateRunbookRunCommandHandler(IDocumentStore<RunbookSnapshot, string> snapshotStore, IMediator mediator, IDocumentStore<Project, string> projectStore)
        {
            this.snapshotStore = snapshotStore;
            this.mediator = mediator;
            this.projectStore = projectStore;
        }

        public async Task<CreateRunbookRunResponse> Handle(CreateRunbookRunCommand command, CancellationToken cancellationToken)
        {
            var snapshot = await snapshotStore.GetAsync(command.RunbookSnapshotId.Value, cancellationToken);
            // The command's project ID wins when present. Otherwise the snapshot's project is
            // used, and ProjectId on the outgoing command below uses the same fallback.
            var project = await projectStore.GetAsync(command.ProjectId?.Value ?? snapshot.ProjectId.Value, cancellationToken);

            // Git-stored runbooks cannot be run this way, so this throws DomainException before
            // the mediator is called.
            if (project.PersistenceSettings.HasRunbooksInGit())
                throw new DomainException("Creating independent Runbook runs is not supported for runbooks stored in Git.");

            //convert message contracts needed. 
            var runRunbook = new RunRunbookCommandV1(command.SpaceId, command.RunbookId)
            {
                UseDefaultSnapshot = false,
                RunbookSnapshotNameOrId = command.RunbookSnapshotId.Value,
                EnvironmentIds = [command.EnvironmentId],
                TenantId = command.TenantId,
                ForcePackageDownload = command.ForcePackageDownload,
                SkipActions = command.SkipActions.ToArray(),
                SpecificMachineIds = command.SpecificMachineIds.ToArray(),
                ExcludedMachineIds = command.ExcludedMachineIds.ToArray(),
                ProjectId = command.ProjectId ?? snapshot.ProjectId,
                UseGuidedFailure = command.UseGuidedFailure,
                DebugMode = command.DebugMode,
                FormValues = command.FormValues,
                QueueTime = command.QueueTime,
                QueueTimeExpiry = command.QueueTimeExpiry,
                Comments = command.Comments,
                Priority = command.Priority,
                ChangeRequestSettings = command.ChangeRequestSettings,
                FailTargetDiscovery = command.FailTargetDiscovery,
            };

            // The outgoing command pins the exact snapshot (UseDefaultSnapshot is false) and wraps
            // the one EnvironmentId in an array.
            var response = await mediator.Do<RunRunbookCommandV1, RunRunbookResponseV1>(runRunbook, cancellationToken);
            // Single throws InvalidOperationException unless the response holds exactly one run,
            // so zero runs or several runs surface as an error rather than a partial result.
            var singleRunbook = response.RunbookRuns.Single();

            return new CreateRunbookRunResponse(singleRunbook);
        }
    }
}
