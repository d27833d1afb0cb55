/*
 * Works out which server tasks stand ahead of a given task by reading the server task and
 * interruption stores. A task counts as ahead only if it was queued earlier and is Executing,
 * Cancelling, Queued or New. The concurrency-tag check then drops tasks parked on a pending
 * interruption, while the upgrade check keeps only agent or schema upgrades in the task's
 * environment. Running tasks are listed either across all nodes or for one cluster node, and both
 * paths share one private query builder.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Persistence;

namespace Octopus.Core.ServerTasks
{
    public class BlockingTaskService : IBlockingTaskService
    {
        private readonly IDocumentStore<ServerTask, string> serverTaskStore;
        private readonly IDocumentStore<Interruption, string> interruptionStore;

        /// <summary>
        /// These are the states in which an earlier task still counts as blocking. A task in any
        /// other state is never returned by the two blocking queries.
        /// </summary>
        private static readonly ServerTaskState[] TaskBlockingStates = new[]
        {
            ServerTaskState.Executing,
            ServerTaskState.Cancelling,
            ServerTaskState.Queued,
            ServerTaskState.New
        };

        public BlockingTaskService(
            IDocumentStore<ServerTask, string> serverTaskStore,
            IDocumentStore<Interruption, string> interruptionStore)
        {
            this.serverTaskStore = serverTaskStore;
            this.interruptionStore = interruptionStore;
        }

        public async Task<ServerTask[]> GetBlockingTasksByConcurrencyTag(ServerTask task, CancellationToken cancellationToken)
        {
            // Drops the store's default filters and compares the obsolete QueueTime, with warning
            // CS0618 suppressed for that line. Because the comparison is a strict <, a task never
            // blocks itself. Example: for a task with tag X queued at 10:00, an earlier Queued
            // task with tag X and a type outside the excluded list matches, but an excluded type
            // such as HealthCheck never does.
            var query = serverTaskStore.Query()
                .IgnoreQueryFilters()
#pragma warning disable CS0618
                .Where(x => x.QueueTime < task.QueueTime
#pragma warning restore CS0618
                            && TaskBlockingStates.Contains(x.State)
                            && x.Type != ServerTaskType.Task
                            && x.Type != ServerTaskType.HealthCheck
                            && x.Type != ServerTaskType.WellKnownCertificateTest
                            && x.Type != ServerTaskType.AgentUpgrade
                            && x.Type != ServerTaskType.SchemaUpgrade
                            && x.Type != ServerTaskType.ScheduledTrigger
                            && x.Type != ServerTaskType.SynchronizeBuiltInPackageRepoIndex
                            && x.Type != ServerTaskType.TimedEvent
                            && x.ConcurrencyTag == task.ConcurrencyTag);

            var tasks = await query.ToListAsync(cancellationToken);

            var taskIdResult = await interruptionStore.Query()
                .IgnoreQueryFilters()
                .Where(x => tasks.Select(y => y.Id).Contains(x.TaskId))
                .Where(x => x.Status == InterruptionStatus.Pending)
                .ToListAsync(cancellationToken);

            // Tasks waiting on a pending interruption are treated as not blocking. Example: if A
            // and B match and only A has a pending interruption, the result is [B].
            var tasksWithNonBlockingInterruptions = taskIdResult.Select(x => x.TaskId);

            return tasks.Where(x => !tasksWithNonBlockingInterruptions.Contains(x.Id)).ToArray();
        }

        public async Task<ServerTask[]> GetUpgradeTasksInSameEnvironment(ServerTask task, CancellationToken cancellationToken)
        {
            var blockingActivities = new[] { ServerTaskType.AgentUpgrade, ServerTaskType.SchemaUpgrade };

            // Unlike the tag query, this one has no IgnoreQueryFilters, so the default filters
            // still apply. Only the task's first environment id is compared, and only against
            // upgrades scoped to exactly one environment. Example: for a task in [E1, E2], an
            // upgrade in [E1] matches, but one in [E2] or [E1, E3] does not.
            var query = serverTaskStore.Query()
                .Where(x => x.QueueTime < task.QueueTime
                            && TaskBlockingStates.Contains(x.State)
                            && blockingActivities.Contains(x.Type)
                            && x.EnvironmentIds.Contains(task.EnvironmentIds.First())
                            && x.EnvironmentIds.Count() == 1);

            return (await query.ToListAsync(cancellationToken)).ToArray();
        }

        public async Task<ServerTask[]> GetAllRunningTasks(CancellationToken cancellationToken)
        {
            return await GetRunningServerTasks(null, cancellationToken);
        }

        public async Task<ServerTask[]> GetAllRunningTasksOnNode(string nodeId, CancellationToken cancellationToken)
        {
            return await GetRunningServerTasks(nodeId, cancellationToken);
        }

        private async Task<ServerTask[]> GetRunningServerTasks(string nodeId, CancellationToken cancellationToken)
        {
            // Reads only the listed ServerTaskSummary columns of Executing tasks, ignores the
            // default filters, and types the rows as ServerTask.
            var unscopedServerTaskQuery = (await serverTaskStore.QueryHelper())
                .Select($"{nameof(ServerTaskSummary.Id)}, {nameof(ServerTaskSummary.Name)}, {nameof(ServerTaskSummary.Type)},")
                .Select($"{nameof(ServerTaskSummary.ClusterNodeId)}, {nameof(ServerTaskSummary.CompletedTime)},")
                .Select($"{nameof(ServerTaskSummary.Cancelled)}, {nameof(ServerTaskSummary.EnvironmentIds)}, {nameof(ServerTaskSummary.Queued)}")
                .Select($"{nameof(ServerTaskSummary.QueueTime)}, {nameof(ServerTaskSummary.StartTime)}, {nameof(ServerTaskSummary.UserAgent)},")
                .Select($"{nameof(ServerTaskSummary.UserId)}, {nameof(ServerTaskSummary.LastModified)}, {nameof(ServerTaskSummary.Lane)},")
                .Select($"{nameof(ServerTaskSummary.IsBackground)}, {nameof(ServerTaskSummary.State)}, {nameof(ServerTaskSummary.Duration)}, {nameof(ServerTaskSummary.ExceptionMessage)},")
                .Where(q => q.Equal(x => x.State, ServerTaskState.Executing))
                .IgnoreQueryFilters()
                .ToQueryable<ServerTask>();

            if (nodeId == null) return (await unscopedServerTaskQuery.ToListAsync(cancellationToken)).ToArray();
            // When a node is given, a query executor wraps the unscoped query so that a
            // ClusterNodeId equality filter is added on top of the Executing filter.
            var octopusQueryExecutor = await serverTaskStore.QueryHelperAsyncRunner.GetQueryExecutor(cancellationToken);
            var model = octopusQueryExecutor.Query(unscopedServerTaskQuery);

            return (await model
                .Where(q => q.Equal(x => x.ClusterNodeId, nodeId))
                .ToListAsync(cancellationToken)
            ).ToArray();
        }
    }
}
