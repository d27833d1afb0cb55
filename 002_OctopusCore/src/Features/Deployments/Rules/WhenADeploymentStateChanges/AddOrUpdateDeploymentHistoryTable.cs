/*
 * Keeps one deployment history record per deployment in step with its server task, reacting to
 * cancelled, failed, succeeded, timed-out and marked-as-new-state task events. Every handler
 * passes the task id to one shared method. That method loads the task, finds the deployment that
 * owns it, then loads the release, project, environment, channel and optional tenant. If any
 * needed document is missing, it logs and stops without writing. Otherwise it updates the existing
 * history record for that deployment or adds a new one.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.ServerTasks;
using Octopus.Core.Features.ServerTasks.MessageContracts;
using Octopus.Core.Infrastructure.ServiceBus;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using CalvaDor.Extensibility.Mediator;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.MessageContracts.Features.Projects.Channels;
using CalvaDor.MessageContracts.Features.Projects.Releases;
using CalvaDor.MessageContracts.Features.Projects.Releases.Deployments;
using CalvaDor.MessageContracts.Features.ServerTasks;
using CalvaDor.MessageContracts.Features.Tenants;
using Serilog;

namespace Octopus.Core.Features.Deployments.Rules.WhenADeploymentStateChanges
{
    [Endpoint("MessageBusEndpoint")]
    public class AddOrUpdateDeploymentHistoryTable : IEventuallyHandleEvent<ServerTaskCancelledEvent>,
        IEventuallyHandleEvent<ServerTaskFailedEvent>,
        IEventuallyHandleEvent<ServerTaskSucceededEvent>,
        IEventuallyHandleEvent<ServerTaskTimedOutEvent>,
        IEventuallyHandleEvent<TaskMarkedAsNewStateStateEvent>
    {
        /// <summary>
        /// These read-only stores are used only to look up the documents whose ids, names and times
        /// are copied into the history record.
        /// </summary>
        readonly IReadOnlyDocumentStore<ServerTask, string> serverTaskDocumentStore;
        readonly IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentDocumentStore;
        readonly IReadOnlyDocumentStore<Release, ReleaseId> releaseDocumentStore;
        readonly IReadOnlyDocumentStore<Project, string> projectDocumentStore;
        readonly IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> environmentDocumentStore;
        readonly IReadOnlyDocumentStore<Channel, string> channelDocumentStore;
        readonly IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore;
        /// <summary>
        /// This is the only store the handler writes to, and it is keyed by deployment id, so there
        /// is at most one history record per deployment.
        /// </summary>
        readonly IDocumentStore<DeploymentHistory, DeploymentId> deploymentHistoryDocumentStore;

        readonly ILogger logger;

        public AddOrUpdateDeploymentHistoryTable(
            IReadOnlyDocumentStore<ServerTask, string> serverTaskDocumentStore,
            IDocumentStore<DeploymentHistory, DeploymentId> deploymentHistoryDocumentStore,
            IReadOnlyDocumentStore<Deployment, DeploymentId> deploymentDocumentStore,
            IReadOnlyDocumentStore<Project, string> projectDocumentStore,
            IReadOnlyDocumentStore<DeploymentEnvironmentBase, string> environmentDocumentStore,
            IReadOnlyDocumentStore<Channel, string> channelDocumentStore,
            IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore,
            IReadOnlyDocumentStore<Release, ReleaseId> releaseDocumentStore,
            ILogger logger)
        {
            this.serverTaskDocumentStore = serverTaskDocumentStore;
            this.deploymentHistoryDocumentStore = deploymentHistoryDocumentStore;
            this.deploymentDocumentStore = deploymentDocumentStore;
            this.projectDocumentStore = projectDocumentStore;
            this.environmentDocumentStore = environmentDocumentStore;
            this.channelDocumentStore = channelDocumentStore;
            this.tenantDocumentStore = tenantDocumentStore;
            this.releaseDocumentStore = releaseDocumentStore;
            this.logger = logger;
        }

        /// <summary>
        /// All five Handle overloads do the same work; the event type does not change what is
        /// written, since the state is read from the task itself.
        /// </summary>
        public async Task Handle(ServerTaskCancelledEvent e, CancellationToken cancellationToken)
        {
            await HandleDeploymentEventTask(e.TaskId, cancellationToken);
        }

        public async Task Handle(ServerTaskFailedEvent e, CancellationToken cancellationToken)
        {
            await HandleDeploymentEventTask(e.TaskId, cancellationToken);
        }

        public async Task Handle(ServerTaskSucceededEvent e, CancellationToken cancellationToken)
        {
            await HandleDeploymentEventTask(e.TaskId, cancellationToken);
        }

        public async Task Handle(ServerTaskTimedOutEvent e, CancellationToken cancellationToken)
        {
            await HandleDeploymentEventTask(e.TaskId, cancellationToken);
        }

        public async Task Handle(TaskMarkedAsNewStateStateEvent e, CancellationToken cancellationToken)
        {
            // This event carries its task id in another form, converted with ToServerTaskId before
            // the shared method is called.
            await HandleDeploymentEventTask(e.TaskId.ToServerTaskId(), cancellationToken);
        }

        /// <summary>
        /// Does nothing for tasks that are not deployments. Each lookup failure ends the method
        /// early, so a partial history record is never written.
        /// </summary>
        async Task HandleDeploymentEventTask(ServerTaskId taskId, CancellationToken cancellationToken)
        {
            var task = await serverTaskDocumentStore.GetOrNullAsync(taskId.Value, cancellationToken);

            // A missing task is only logged as a warning. No exception is thrown, so the event is
            // treated as handled.
            if (task == null)
                logger.Warning("Can not insert deployment history record as no task could be found for {ServerTaskId}", taskId);
            else if (task.Name == "Deploy")
            {
                // The deployment is found by its task id, not by its own id; if several matched,
                // the first one returned is used.
                var deployment = await deploymentDocumentStore.Query().Where(d => d.TaskId == task.Id)
                    .FirstOrDefaultAsync(cancellationToken);

                // A Deploy task with no deployment is logged as an error rather than a warning,
                // because the code treats it as a case that should not occur.
                if (deployment == null)
                {
                    logger.Error(
                        "Can not insert deployment history record as no deployment could be found for {ServerTaskId}, this should not happen",
                        task.Id);
                    return;
                }

                // Release, project, environment and channel are each required; a missing one logs
                // a warning naming its id and returns, leaving any existing history record
                // unchanged.
                var release = await releaseDocumentStore.GetOrNullAsync(deployment.ReleaseId, cancellationToken);
                if (release == null)
                {
                    logger.Warning(
                        "Can not insert deployment history record as no release could be found for {ReleaseId}",
                        deployment.ReleaseId);
                    return;
                }

                var project = await projectDocumentStore.GetOrNullAsync(deployment.ProjectId.Value, cancellationToken);
                if (project == null)
                {
                    logger.Warning(
                        "Can not insert deployment history record as no project could be found for {ProjectId}",
                        deployment.ProjectId);
                    return;
                }

                var environment = await environmentDocumentStore
                    .GetOrNullAsync(deployment.EnvironmentId.Value, cancellationToken);
                if (environment == null)
                {
                    logger.Warning(
                        "Can not insert deployment history record as no environment could be found for {EnvironmentId}",
                        deployment.EnvironmentId);
                    return;
                }

                var channel = await channelDocumentStore.GetOrNullAsync(deployment.ChannelId.Value, cancellationToken);
                if (channel == null)
                {
                    logger.Warning(
                        "Can not insert deployment history record as no channel could be found for {ChannelId}",
                        deployment.ChannelId);
                    return;
                }

                // Tenant is optional. With no TenantId, tenant stays null and the check below
                // passes, so an untenanted record is written. With a TenantId that cannot be
                // found, the warning is logged and nothing is written.
                var tenant = deployment.TenantId == null ? null : await tenantDocumentStore
                    .GetOrNullAsync(deployment.TenantId.Value, cancellationToken);
                if (tenant == null && deployment.TenantId != null)
                {
                    logger.Warning(
                        "Can not insert deployment history record as no tenant could be found for {TenantId}",
                        deployment.TenantId);
                    return;
                }

                // Update-or-add keyed by deployment id means a second event for the same
                // deployment, such as a marked-as-new-state event after success, overwrites the
                // record instead of adding a duplicate.
                var history = await deploymentHistoryDocumentStore.GetOrNullAsync(deployment.Id, cancellationToken);
                if (history != null)
                {
                    // Every field is reassigned from the freshly loaded documents, so renamed
                    // projects, environments, channels or tenants and the task's latest state and
                    // times replace what was stored before.
                    history.ProjectId = project.Id.ToProjectId();
                    history.ProjectName = project.Name;
                    history.ProjectSlug = project.Slug;
                    history.EnvironmentId = environment.Id.ToDeploymentEnvironmentId();
                    history.EnvironmentName = environment.Name;
                    history.ReleaseVersion = release.Version;
                    history.TaskState = task.State;
                    history.Created = deployment.Created;
                    history.QueueTime = task.QueueTime;
                    history.StartTime = task.StartTime;
                    history.CompletedTime = task.CompletedTime;
                    // Duration runs from queue time to completion, not from start. For example,
                    // queued at 10:00:00 and completed at 10:02:30.9 gives 150.9 seconds, and the
                    // cast truncates it to 150. It stays null while CompletedTime is null.
                    history.DurationSeconds = (int?)task.CompletedTime?.Subtract(task.QueueTime).TotalSeconds;
                    history.DeployedBy = deployment.DeployedBy;
                    // For an untenanted deployment, both TenantId and TenantName become null,
                    // clearing any tenant stored before.
                    history.TenantId = tenant?.Id.ToTenantId();
                    history.TenantName = tenant?.Name;
                    history.ChannelId = channel.Id.ToChannelId();
                    history.ChannelName = channel.Name;
                    await deploymentHistoryDocumentStore.Update(history, cancellationToken);
                    return;
                }

                // A new record is built from the same loaded documents as the update path; tenant
                // may be null here.
                var newHistory = new DeploymentHistory(deployment, project, tenant, channel, environment, release, task);
                await deploymentHistoryDocumentStore.Add(newHistory, cancellationToken);
            }
        }
    }
}
