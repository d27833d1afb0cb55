/*
 * Keeps one history row per runbook run in step with its server task whenever that task is
 * cancelled, fails, succeeds, times out or is marked with a new state. All five handlers funnel
 * into one shared method. That method loads the task and ignores tasks not named "RunbookRun". It
 * then finds the run, snapshot, runbook, project, environment and optional tenant, and either
 * overwrites the existing history row or adds a new one. A missing task, run, snapshot, project,
 * environment or tenant ends the work for that event, while a missing runbook only changes which
 * name is stored.
 */
using System.Linq.Expressions;
using NServiceBus;
using Octopus.Core.Extensions;
using Octopus.Core.Features.RunbookSnapshots;
using Octopus.Core.Features.ServerTasks;
using Octopus.Core.Features.ServerTasks.MessageContracts;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.HostServices.Web;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Runbooks.RunbookRuns;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Tenants;
using Serilog;
using EnvironmentModel = Octopus.Core.Model.Environments;
using ProjectModel = Octopus.Core.Model.Projects;

namespace Octopus.Core.Features.Runbooks.Rules.WhenARunbookRunStateChanges
{
    /// <summary>
    /// Every event type is handled the same way, so a task reaching any of these states rewrites
    /// the whole history row from current data, not just the field that changed.
    /// </summary>
    [Endpoint("MessageBusEndpoint")]
    public class AddOrUpdateRunbookRunHistoryTable : IEventuallyHandleEvent<ServerTaskCancelledEvent>,
        IEventuallyHandleEvent<ServerTaskFailedEvent>,
        IEventuallyHandleEvent<ServerTaskSucceededEvent>,
        IEventuallyHandleEvent<ServerTaskTimedOutEvent>,
        IEventuallyHandleEvent<TaskMarkedAsNewStateStateEvent>
    {
        readonly IReadOnlyDocumentStore<ServerTask, string> serverTaskDocumentStore;
        /// <summary>
        /// Only store written to; every other store is read only to gather values copied onto the
        /// history row.
        /// </summary>
        readonly IDocumentStore<ProjectModel.RunbookRunHistory, RunbookRunId> runbookRunHistoryDocumentStore;
        readonly IReadOnlyDocumentStore<ProjectModel.Project, string> projectDocumentStore;
        readonly IReadOnlyDocumentStore<EnvironmentModel.DeploymentEnvironmentBase, string> environmentDocumentStore;
        readonly IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore;
        readonly IReadOnlyDocumentStore<ProjectModel.RunbookRun, string> runbookRunDocumentStore;
        /// <summary>
        /// Reached only through GetRunbookOrNull, which looks up database-id identifiers and
        /// nothing else.
        /// </summary>
        readonly IReadOnlyDocumentStore<ProjectModel.Runbook, ProjectModel.RunbookIdentifier> runbookDocumentStore;
        readonly IReadOnlyDocumentStore<ProjectModel.RunbookSnapshot, string> runbookSnapshotDocumentStore;
        readonly ILogger logger;

        public AddOrUpdateRunbookRunHistoryTable(
            IReadOnlyDocumentStore<ServerTask, string> serverTaskDocumentStore,
            IDocumentStore<ProjectModel.RunbookRunHistory, RunbookRunId> runbookRunHistoryDocumentStore,
            IReadOnlyDocumentStore<ProjectModel.Project, string> projectDocumentStore,
            IReadOnlyDocumentStore<EnvironmentModel.DeploymentEnvironmentBase, string> environmentDocumentStore,
            IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore,
            IReadOnlyDocumentStore<ProjectModel.RunbookRun, string> runbookRunDocumentStore,
            IReadOnlyDocumentStore<ProjectModel.Runbook, ProjectModel.RunbookIdentifier> runbookDocumentStore,
            IReadOnlyDocumentStore<ProjectModel.RunbookSnapshot, string> runbookSnapshotDocumentStore,
            ILogger logger)
        {
            this.serverTaskDocumentStore = serverTaskDocumentStore;
            this.runbookRunHistoryDocumentStore = runbookRunHistoryDocumentStore;
            this.projectDocumentStore = projectDocumentStore;
            this.environmentDocumentStore = environmentDocumentStore;
            this.tenantDocumentStore = tenantDocumentStore;
            this.runbookRunDocumentStore = runbookRunDocumentStore;
            this.runbookDocumentStore = runbookDocumentStore;
            this.runbookSnapshotDocumentStore = runbookSnapshotDocumentStore;
            this.logger = logger;
        }

        public async Task Handle(ServerTaskCancelledEvent e, CancellationToken cancellationToken)
        {
            await HandleRunbookRunEventTask(e.TaskId, cancellationToken);
        }

        public async Task Handle(ServerTaskFailedEvent e, CancellationToken cancellationToken)
        {
            await HandleRunbookRunEventTask(e.TaskId, cancellationToken);
        }

        public async Task Handle(ServerTaskSucceededEvent e, CancellationToken cancellationToken)
        {
            await HandleRunbookRunEventTask(e.TaskId, cancellationToken);
        }

        public async Task Handle(ServerTaskTimedOutEvent e, CancellationToken cancellationToken)
        {
            await HandleRunbookRunEventTask(e.TaskId, cancellationToken);
        }

        public async Task Handle(TaskMarkedAsNewStateStateEvent e, CancellationToken cancellationToken)
        {
            // This event carries its task id in another form, so it is converted to a ServerTaskId
            // before joining the shared path used by the other four handlers.
            await HandleRunbookRunEventTask(e.TaskId.ToServerTaskId(), cancellationToken);
        }

        async Task HandleRunbookRunEventTask(ServerTaskId taskId, CancellationToken cancellationToken)
        {
            var task = await serverTaskDocumentStore.GetOrNullAsync(taskId.Value, cancellationToken);
            if (task is null)
            {
                logger.Warning("Cannot insert RunbookRunHistory, ServerTask {ServerTaskId} not found", taskId.Value);
                return;
            }

            // Other kinds of server task raise the same events; they are dropped here without
            // logging, so only runbook run tasks reach the lookups below.
            if (task.Name != "RunbookRun")
                return;

            // The run is found by its TaskId, not by id, and the first match is taken with no
            // ordering applied.
            var runbookRun = await runbookRunDocumentStore.Query()
                .Where(r => r.TaskId == task.Id)
                .FirstOrDefaultAsync(cancellationToken);
            if (runbookRun is null)
            {
                logger.Error("Can not insert runbook run history record as no runbook run could be found for {ServerTaskId}, this should not happen", task.Id);
                return;
            }

            var runbookSnapshot = await runbookSnapshotDocumentStore.GetOrNullAsync(runbookRun.RunbookSnapshotId, cancellationToken);
            if (runbookSnapshot is null)
            {
                logger.Warning("Cannot insert RunbookRunHistory, RunbookSnapshot {RunbookSnapshotId} not found", runbookRun.RunbookSnapshotId);
                return;
            }

            // The runbook identity comes from the snapshot the run used, not from the run itself.
            var runbookIdentifier = runbookSnapshot.GetRunbookIdentifier();
            // A null runbook does not stop processing; the update keeps the stored runbook fields,
            // and the insert falls back to other names.
            var runbook = await GetRunbookOrNull(runbookIdentifier, cancellationToken);

            var project = await projectDocumentStore.GetOrNullAsync(runbookRun.ProjectId.Value, cancellationToken);
            if (project is null)
            {
                logger.Warning("Cannot insert RunbookRunHistory, Project {ProjectId} not found", runbookRun.ProjectId.Value);
                return;
            }

            var environment = await environmentDocumentStore.GetOrNullAsync(runbookRun.EnvironmentId.Value, cancellationToken);
            if (environment is null)
            {
                logger.Warning("Cannot insert RunbookRunHistory, Environment {EnvironmentId} not found", runbookRun.EnvironmentId.Value);
                return;
            }

            // With no TenantId the run is untenanted and tenant stays null, which is a valid case.
            var tenant = runbookRun.TenantId is null
                ? null
                : await tenantDocumentStore.GetOrNullAsync(runbookRun.TenantId.Value, cancellationToken);

            // A TenantId that points to no tenant ends processing here without a log entry, unlike
            // the other missing lookups above.
            if (tenant is null && runbookRun.TenantId is not null)
                return;

            // History rows share their key with the run, converted to RunbookRunId, so at most one
            // row exists per run and repeated events update it instead of adding rows.
            var runbookRunHistory = await runbookRunHistoryDocumentStore.GetOrNullAsync(runbookRun.Id.ToRunbookRunId(), cancellationToken);
            if (runbookRunHistory is not null)
            {
                // When the runbook cannot be found, the RunbookId and RunbookName already on the
                // row are left as they were instead of being cleared.
                if (runbook is not null)
                {
                    runbookRunHistory.RunbookId = runbook.Id.ToLegacyStringId();
                    runbookRunHistory.RunbookName = runbook.Name;
                }

                runbookRunHistory.ProjectId = project.Id.ToProjectId();
                runbookRunHistory.ProjectName = project.Name;
                runbookRunHistory.ProjectSlug = project.Slug;
                runbookRunHistory.IsPublished = runbookRun.IsPublished;
                // Tenant fields are always assigned, so a run now without a tenant writes nulls
                // over any earlier tenant values.
                runbookRunHistory.TenantId = tenant?.Id.ToTenantId();
                runbookRunHistory.TenantName = tenant?.Name;
                runbookRunHistory.EnvironmentId = environment.Id.ToDeploymentEnvironmentId();
                runbookRunHistory.EnvironmentName = environment.Name;
                runbookRunHistory.RunbookSnapshotName = runbookSnapshot.Name;

                runbookRunHistory.TaskState = task.State;
                runbookRunHistory.Created = runbookRun.Created;
                runbookRunHistory.QueueTime = task.QueueTime;
                runbookRunHistory.StartTime = task.StartTime;
                runbookRunHistory.CompletedTime = task.CompletedTime;
                // Duration runs from queue time, not start time, so waiting in the queue counts;
                // for example, queued at 10:00:00 and completed at 10:02:30.9 gives 150.9 seconds,
                // which the int cast truncates to 150, and a task with no CompletedTime stores
                // null.
                runbookRunHistory.DurationSeconds = (int?)task.CompletedTime?.Subtract(task.QueueTime).TotalSeconds;
                runbookRunHistory.DeployedBy = runbookRun.DeployedBy;

                await runbookRunHistoryDocumentStore.Update(runbookRunHistory, cancellationToken);
            }
            else
            {
                // Name fallback order is the loaded runbook's name, then the name recorded on the
                // run, then the identifier's legacy string id, so an insert always gets some name
                // even if the runbook is gone.
                var runbookName = runbook?.Name ?? runbookRun.RunbookName ?? runbookIdentifier.ToLegacyStringId();

                // The constructor receives every loaded piece, including a possibly null tenant,
                // and fills the row from them, unlike the update branch, which sets fields one by
                // one.
                var runbookRunHistoryToInsert = new ProjectModel.RunbookRunHistory(runbookRun, project, tenant, runbookIdentifier, runbookName, runbookSnapshot, environment, task);

                await runbookRunHistoryDocumentStore.Add(runbookRunHistoryToInsert, cancellationToken);
            }
        }
        /// <summary>
        /// Returns null for any identifier that is not a RunbookDatabaseId without querying the
        /// store; callers treat that the same as a runbook that was not found.
        /// </summary>
        async Task<ProjectModel.Runbook?> GetRunbookOrNull(ProjectModel.RunbookIdentifier runbookId, CancellationToken cancellationToken)
        {
            if (runbookId is ProjectModel.RunbookDatabaseId)
            {
                return await runbookDocumentStore.GetOrNullAsync(runbookId, cancellationToken);
            }


            return null;
        }
    }
}
