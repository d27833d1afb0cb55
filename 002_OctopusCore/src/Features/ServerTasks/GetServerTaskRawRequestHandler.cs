/*
 * Produces a raw text log of a server task as a file named after the task id with the suffix
 * ".log.txt". Handle loads the task and a list of related ids, then reads the task details with
 * verbose entries and no per-node entry limit. It passes the task, its activity logs and the ids
 * to a TaskRawRenderer built with the clock. LoadTaskAndRelatedIds finds the ids by switching on
 * the task name and reading typed arguments through the registrations. For Deploy and RunbookRun
 * it also loads the deployment or runbook run document. It then appends the task's own space,
 * tenant, environment and project ids, and drops null, blank and duplicate ids.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using NCrontab.Advanced.Extensions;
using Octopus.Core.Features.ServerTasks.Mapping;
using Octopus.Core.Features.ServerTasks.MessageContracts;
using Octopus.Core.Features.ServerTasks.TaskArguments;
using Octopus.Core.Model.Logging;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.ServerTasks.HealthChecks;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.AdHocScript;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Upgrade;
using Octopus.Time;

namespace Octopus.Core.Features.ServerTasks
{
    public class GetServerTaskRawRequestHandler : IHandleRequest<GetServerTaskRawRequest, GetServerTaskRawResponse>
    {
        readonly ITaskDetailsReader detailsReader;
        readonly IServerTaskRegistrations serverTaskRegistrations;
        readonly IClock clock;
        readonly ICreateTaskResourceFromServerTask taskResourceFromServerTaskCreator;
        readonly IReadOnlyDocumentStore<ServerTask, string> serverTaskDocumentStore;
        readonly IReadOnlyDocumentStore<Deployment, CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentId> deploymentDocumentStore;
        readonly IReadOnlyDocumentStore<RunbookRun, string> runbookRunDocumentStore;

        public GetServerTaskRawRequestHandler(ITaskDetailsReader detailsReader,
            IServerTaskRegistrations serverTaskRegistrations,
            IClock clock,
            ICreateTaskResourceFromServerTask taskResourceFromServerTaskCreator,
            IReadOnlyDocumentStore<ServerTask, string> serverTaskDocumentStore,
            IReadOnlyDocumentStore<Deployment, CalvaDor.MessageContracts.Features.Projects.Releases.Deployments.DeploymentId> deploymentDocumentStore,
            IReadOnlyDocumentStore<RunbookRun, string> runbookRunDocumentStore)
        {
            this.detailsReader = detailsReader;
            this.serverTaskRegistrations = serverTaskRegistrations;
            this.clock = clock;
            this.taskResourceFromServerTaskCreator = taskResourceFromServerTaskCreator;
            this.serverTaskDocumentStore = serverTaskDocumentStore;
            this.deploymentDocumentStore = deploymentDocumentStore;
            this.runbookRunDocumentStore = runbookRunDocumentStore;
        }

        public async Task<GetServerTaskRawResponse> Handle(GetServerTaskRawRequest request,
                                                           CancellationToken cancellationToken)
        {
            // The task must be loaded first, because the details reader takes the task object
            // itself, not its id.
            var (task, relatedIds) = await LoadTaskAndRelatedIds(request.Id, cancellationToken);
            // IncludeVerbose true and MaxEntriesPerNode int.MaxValue put every activity log entry
            // into the rendered output.
            var taskDetails = await detailsReader.Read(
                task,
                taskResourceFromServerTaskCreator,
                new ActivityLogOptions { IncludeVerbose = true, MaxEntriesPerNode = int.MaxValue },
                cancellationToken);

            return new GetServerTaskRawResponse(new TaskRawRenderer(clock).Render(task, taskDetails.ActivityLogs, relatedIds), $"{task.Id}.log.txt");
        }

        /// <summary>
        /// Returns the loaded task alongside the ids, so Handle does not have to fetch the task a
        /// second time.
        /// </summary>
        async Task<(ServerTask Task, IList<string> RelatedIds)> LoadTaskAndRelatedIds(CalvaDor.MessageContracts.Features.ServerTasks.ServerTaskId id, CancellationToken token)
        {
            var task = await serverTaskDocumentStore.GetAsync(id.Value, token);

            var ids = new List<string>();
            // Names not matched here fall to the default case and contribute only the common ids
            // added after the switch.
            switch (task.Name)
            {
                case "Health":
                    var args = serverTaskRegistrations.GetArguments<HealthCheckTaskArguments>(task);
                    // Union appends the nullable environment and worker pool ids and removes
                    // duplicates at the same time; nulls are dropped later. For example,
                    // MachineIds [M1, M1], a null EnvironmentId and WorkerPoolId WP1 give M1,
                    // null, WP1.
                    ids.AddRange(args.MachineIds.Union([args.EnvironmentId?.Value, args.WorkerPoolId?.Value]));
                    break;
                case "Upgrade":
                    var upgradeArgs = serverTaskRegistrations.GetArguments<UpgradeTaskArguments>(task);
                    ids.AddRange(upgradeArgs.MachineIds.Union([upgradeArgs.EnvironmentId?.Value, upgradeArgs.WorkerPoolId?.Value]));
                    break;
                case "UpdateCalamari":
                    var updateCalamariArgs = serverTaskRegistrations.GetArguments<UpdateCalamariTaskArguments>(task);
                    // The ?? [] treats a null machine id list as empty, so AddRange gets an empty
                    // sequence.
                    ids.AddRange(updateCalamariArgs.MachineIds ?? []);
                    break;
                case "Deploy":
                    var deploymentArgs = serverTaskRegistrations.GetArguments<DeploymentTaskArguments>(task);
                    // An extra store read: the channel, release and project ids come from the
                    // deployment document, not from the task arguments.
                    var deployment = await deploymentDocumentStore.GetAsync(deploymentArgs.DeploymentId, token);
                    ids.AddRange([
                        deploymentArgs.DeploymentId.Value,
                        deployment.ChannelId.Value,
                        deployment.ReleaseId.Value,
                        deployment.TenantId?.Value,
                        deployment.ProjectId.Value
                    ]);
                    break;
                case "RunbookRun":
                    var runbookRunArgs = serverTaskRegistrations.GetArguments<RunbookRunTaskArguments>(task);
                    var runbookRunId = runbookRunArgs.RunbookRunId;
                    // As with Deploy, the snapshot, project and runbook ids come from the loaded
                    // runbook run document; only the run id comes from the arguments.
                    var runbookRun = await runbookRunDocumentStore.GetAsync(runbookRunId, token);
                    ids.AddRange([
                        runbookRunId,
                        runbookRun.RunbookSnapshotId,
                        runbookRun.TenantId?.Value,
                        runbookRun.ProjectId.Value,
                        runbookRun.RunbookId
                    ]);
                    break;
                case "AdHocScript":
                    var scriptArgs = serverTaskRegistrations.GetArguments<ScriptTaskArguments>(task);
                    // Joins every id collection in the script arguments, unwrapping typed ids with
                    // .Value. The action template id is appended even when it is null or empty,
                    // because the final filter removes such values.
                    ids.AddRange(scriptArgs.MachineIds
                        .Concat(scriptArgs.TenantIds.Select(x => x.Value))
                        .Concat(scriptArgs.WorkerIds)
                        .Concat(scriptArgs.WorkerPoolIds.Select(workerPoolId => workerPoolId.Value))
                        .Concat(scriptArgs.EnvironmentIds.Select(x => x.Value))
                        .Concat([scriptArgs.ActionTemplateId]));
                    break;
                case "ConfigureLetsEncrypt":
                    var configureLetsEncryptArgs = serverTaskRegistrations.GetArguments<ConfigureLetsEncryptTaskArguments>(task);
                    ids.AddRange([configureLetsEncryptArgs.PausedTaskId]);
                    break;
                default:
                    break;
            }

            // These common ids are added for every task name, including the default case; any that
            // are null are removed below.
            ids.AddRange([task.SpaceId?.Value,
                task.TenantId?.Value,
                task.EnvironmentId?.Value,
                task.ProjectId?.Value ]);

            // Where drops null, empty and whitespace ids. Distinct keeps the first occurrence in
            // list order. OfType<string> narrows the element type to non-null strings. For
            // example, [P1, null, " ", P1] becomes [P1].
            var unique = ids.Where(i => !i.IsNullOrWhiteSpace()).Distinct().OfType<string>().ToList();
            return (task, unique);
        }
    }
}
