/*
 * Starts runbook runs from a request that identifies the project and runbook by name, the snapshot
 * by name or ID, and the steps and machines by name. Handle wraps whatever the inherited
 * CreateRunbookRuns returns in the response. This class supplies the two overrides the base class
 * declares. The first finds the runbook by project name and runbook name through the mediator. The
 * second turns the resolved project, runbook, tenant and environment IDs into a
 * RunRunbookCommandV1 and returns the resulting runs as pairs of run ID and task ID.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.Runbooks.CreateGitRunbooks;
using Octopus.Core.Features.Runbooks.MessageContracts;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.Tenants;
using Serilog;
using Octopus.Time;

namespace Octopus.Core.Features.Runbooks
{
    public class CreateRunbookRunCommandV1Handler : CreateRunbookRunCommandV1HandlerBase<CreateRunbookRunCommandV1, CreateRunbookRunResponseV1>, IHandleCommand<CreateRunbookRunCommandV1, CreateRunbookRunResponseV1>
    {
        /// <summary>
        /// The same mediator is also passed to the base constructor, and this field lets the
        /// overrides send requests directly.
        /// </summary>
        private readonly IMediator mediator;

        public CreateRunbookRunCommandV1Handler(IMediator mediator, ILogger log, IClock clock) : base(mediator, log, clock)
        {
            this.mediator = mediator;
        }

        public async Task<CreateRunbookRunResponseV1> Handle(CreateRunbookRunCommandV1 command, CancellationToken cancellationToken)
            => new CreateRunbookRunResponseV1(await CreateRunbookRuns(command, cancellationToken));

        protected override async Task<RunbookResource> GetRunbook(CreateRunbookRunCommandV1 command, CancellationToken cancellationToken)
        {
            // The lookup is by project name and runbook name, not by ID.
            var getRunbook = await mediator.Request<GetRunbookByNameRequestV1, GetRunbookByNameResponseV1>(new GetRunbookByNameRequestV1(command.ProjectName, command.RunbookName), cancellationToken);

            return getRunbook.Resource;
        }

        protected override async Task<List<RunRunbookServerTask>> RunRunbookAndReturnServerTasks(CreateRunbookRunCommandV1 command, ProjectResource project, RunbookResource runbook, TenantResource? tenant, DeploymentEnvironmentId[] environmentIds, CancellationToken cancellationToken)
        {
            var runRunbook = CreateRunRunbookCommandV1(command, project, runbook, tenant, environmentIds);
            var response = await mediator.Do<RunRunbookCommandV1, RunRunbookResponseV1>(runRunbook, cancellationToken);

            // Produces one RunRunbookServerTask per run in the response, pairing the run ID with
            // its server task ID. An empty response gives an empty list.
            return response.RunbookRuns.Select(runRunbook => new RunRunbookServerTask(runRunbook.Id.ToRunbookRunId(), runRunbook.TaskId)).ToList();
        }

        /// <summary>
        /// The space and runbook ID come from the resolved runbook, not from the command. Missing
        /// optional values become false or empty arrays: a null SkipStepNames gives an empty
        /// SkipActions. Step and machine names are copied as given into the ID-named fields, with
        /// no lookup here. RunAt becomes the queue time and NoRunAfter its expiry.
        /// </summary>
        static RunRunbookCommandV1 CreateRunRunbookCommandV1(CreateRunbookRunCommandV1 command, ProjectResource project, RunbookResource runbook, TenantResource? tenant, DeploymentEnvironmentId[] environmentIds) =>
            new RunRunbookCommandV1(runbook.SpaceId, runbook.Id.ToRunbookId())
            {
                UseDefaultSnapshot = false,
                TenantId = tenant?.Id.ToTenantId(),
                RunbookSnapshotNameOrId = command.Snapshot,
                EnvironmentIds = environmentIds,
                ForcePackageDownload = command.ForcePackageDownload ?? false,
                SkipActions = command.SkipStepNames?.ToArray() ?? [],
                SpecificMachineIds = command.SpecificMachineNames?.ToArray() ?? [],
                ExcludedMachineIds = command.ExcludedMachineNames?.ToArray() ?? [],
                Priority = command.Priority,
                ProjectId = project.Id.ToProjectId(),
                UseGuidedFailure = command.UseGuidedFailure,
                DebugMode = command.DebugMode,
                FormValues = command.Variables,
                QueueTime = command.RunAt,
                QueueTimeExpiry = command.NoRunAfter
            };
    }
}
