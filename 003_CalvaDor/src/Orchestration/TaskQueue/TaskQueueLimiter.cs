/*
 * Decides, on each poll, which queued server task ids the current cluster node may pick up, and
 * returns a FairnessAnswer that explains the decision. GetTasksThisNodeCanFairlyExecute loads the
 * node and its license-derived node and cluster task limits. Inside one read-uncommitted
 * transaction it then counts running tasks and lists unallocated tasks in priority order. It walks
 * a fixed sequence of checks (maintenance, zero limits, both caps exactly reached, node full,
 * nothing queued, cluster full, relative workload) and returns at the first one that applies.
 * Logging context and trace tags build up as the method runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Diagnostics;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.Features;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Resources;
using Octopus.Core.Tasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.Orchestration.Logging;
using Serilog;

namespace CalvaDor.Orchestration.TaskQueue
{
    /// <summary>
    /// Exception type for task queue errors, offering the usual empty, message and
    /// message-plus-inner constructors.
    /// </summary>
    internal class TaskQueueException : Exception
    {
        public TaskQueueException()
        {
        }

        public TaskQueueException(string message) : base(message)
        {
        }

        public TaskQueueException(string message, Exception inner) : base(message, inner)
        {
        }
    }


    public static class TaskQueueILoggerExtensionMethods
    {
        /// <summary>
        /// Tags every event from the returned logger with SourceContext "TaskQueue" so queue
        /// decisions can be filtered together; the logger passed in is not altered.
        /// </summary>
        public static ILogger ForTaskQueueContext(this ILogger logger)
        {
            return logger.ForContext("SourceContext", "TaskQueue");
        }
    }

    public partial class TaskQueueLimiter : ITaskQueueLimiter
    {
        /// <summary>
        /// Twenty-second span used twice: as the poll interval returned by NextPollWaitTimeSpan and
        /// as the lookahead added to the current time for the task query cutoff.
        /// </summary>
        private static readonly TimeSpan TaskWindowTimeSpan = TimeSpan.FromSeconds(20);
        /// <summary>
        /// Three-second delay returned by ErrorBackOffTimeSpan, much shorter than the normal poll
        /// window.
        /// </summary>
        private static readonly TimeSpan ErrorTimeSpan = TimeSpan.FromSeconds(3);

        private readonly IRawRelationalStore store;
        private readonly TimeProvider timeProvider;
        private readonly ILogger logger;
        private readonly IOctopusClusterService clusterService;
        private readonly ICachedLicenseChecker cachedLicenseChecker;
        private readonly ISagaServerTaskNames sagaServerTaskNames;

        public TaskQueueLimiter(IRawRelationalStore store,
                                IOctopusClusterService clusterService,
                                ICachedLicenseChecker cachedLicenseChecker,
                                TimeProvider timeProvider,
                                ILogger logger,
                                ISagaServerTaskNames sagaServerTaskNames)
        {
            this.store = store;
            this.clusterService = clusterService;
            this.cachedLicenseChecker = cachedLicenseChecker;
            this.timeProvider = timeProvider;
            // The field holds a TaskQueueLogger wrapping the injected logger, and this wrapper is
            // also what the SQL statement helpers receive.
            this.logger = new TaskQueueLogger(logger);
            this.sagaServerTaskNames = sagaServerTaskNames;
        }

        /// <summary>
        /// The returned ids are not always a runnable set. Early exits return an empty list, while
        /// NodeTooBusy from the node-full check, NoTasksToExecute, ClusterLimitedByLicense and
        /// BackOff carry the full queued id list.
        /// </summary>
        public async Task<(FairnessAnswer, IReadOnlyList<string>)> GetTasksThisNodeCanFairlyExecute(CancellationToken cancellationToken)
        {
            using var activity =
                ActivitySources.TaskQueue.StartActivity(nameof(GetTasksThisNodeCanFairlyExecute));
            // Local copy, so each ForContext enrichment below builds a new logger for this call
            // only and the shared field stays unchanged across polls.
            var logger = this.logger;

            // A missing node record aborts the poll with an exception instead of returning an
            // answer.
            var thisNode = await clusterService.GetCurrentNode(cancellationToken);
            if (thisNode is null)
            {
                throw new InvalidOperationException("Could not load current CalvaDorNode");
            }

            var licenseCheckResult = cachedLicenseChecker.CheckCurrentLicense();
            // Both caps come from the same license check result, so they are consistent within one
            // call.
            var maxTaskLimitForNode = await clusterService.GetCurrentNodeMaxTaskLimit(licenseCheckResult, cancellationToken);
            var maxTaskLimitForCluster = await clusterService.GetClusterMaxTaskLimit(licenseCheckResult, cancellationToken);

            logger = logger.ForTaskQueueContext()
                .ForContext("MaxTaskLimitForNode", maxTaskLimitForNode)
                .ForContext("MaxTaskLimitForCluster", maxTaskLimitForCluster);

            activity?.AddTag("task_queue.applied_node_task_cap", maxTaskLimitForNode);
            activity?.AddTag("task_queue.applied_cluster_task_cap", maxTaskLimitForCluster);
            activity?.AddTag("task_queue.node.name", thisNode.Name);

            // Maintenance mode takes priority over every limit check and returns no ids.
            if (thisNode.IsInMaintenanceMode)
            {
                logger.Verbose("Node {Node} is in maintenance mode and will not process any tasks.", thisNode.Id);
                return (FairnessAnswer.InMaintenance, []);
            }

            // Checked before the node limit, so a zero cluster cap reports NodeTooBusy even when
            // the node has room. Together with the next check, it guarantees positive divisors for
            // the workload ratios below.
            if (maxTaskLimitForCluster <= 0)
            {
                logger.Verbose("This cluster has a task limit of zero and will not process any tasks.");
                return (FairnessAnswer.NodeTooBusy, []);
            }

            if (maxTaskLimitForNode <= 0)
            {
                logger.Verbose("Node {Node} has a task limit of zero and will not process any tasks.", thisNode.Id);
                return (FairnessAnswer.NodeTooBusy, []);
            }

            int numberOfTasksRunningOnCluster;
            int numberOfTasksRunningOnNode;
            List<(string Id, string Name, string ServerNodeId)> unallocatedTasksInOrderOfPriority;

            // Read-uncommitted lets the counts and the queue listing run without waiting on other
            // transactions' locks, at the cost of possibly seeing uncommitted rows. The
            // transaction only wraps reads and is disposed before any decision is made.
            using (var transaction =
                   await store.BeginTransactionAsync($"{nameof(TaskQueueLimiter)}.{nameof(GetTasksThisNodeCanFairlyExecute)}", cancellationToken, IsolationLevel.ReadUncommitted))
            {
                numberOfTasksRunningOnCluster = await GetNumberOfTasksRunningOnCluster(transaction, cancellationToken);
                numberOfTasksRunningOnNode = await GetNumberOfTasksRunningOnNode(thisNode, transaction, cancellationToken);

                logger = logger.ForContext("NumberOfTasksRunningOnNode", numberOfTasksRunningOnNode)
                    .ForContext("NumberOfTasksRunningOnCluster", numberOfTasksRunningOnCluster);

                activity?.AddTag("task_queue.cluster_currently_running", numberOfTasksRunningOnCluster);
                activity?.AddTag("task_queue.node_currently_running", numberOfTasksRunningOnNode);

                logger.Verbose(
                    "There are {NumberOfTasksRunningOnNode} tasks running on node {Node} and {NumberOfTasksRunningOnCluster} tasks running its cluster.",
                    numberOfTasksRunningOnNode,
                    thisNode.Id,
                    numberOfTasksRunningOnCluster);

                // Cutoff of now plus the poll window, passed to the task query together with this
                // node's id.
                var tasksThisClusterCanStartExecuting =
                    timeProvider.GetUtcNow() + TaskWindowTimeSpan;

                var features = await transaction.LoadAsync<FeaturesConfiguration>(FeaturesConfiguration.SingletonId, cancellationToken);
                // True only when the features record loads and has the built-in worker disabled; a
                // missing record yields false.
                var builtInServerTaskShouldRun = features is { IsBuiltInWorkerEnabled: false };

                // Tasks named in the saga task name set are removed in memory after the query, so
                // they never count toward the queued total used in the workload estimate.
                var taskNames = sagaServerTaskNames.GetNames().ToArray();
                unallocatedTasksInOrderOfPriority = await GetTasksToExecuteQuery(transaction, builtInServerTaskShouldRun, tasksThisClusterCanStartExecuting, thisNode.Id)
                    .Select(st => new { st.Id, st.Name, st.ServerNodeId })
                    .AsAsyncEnumerable(cancellationToken)
                    .Select(st => (st.Id, st.Name, st.ServerNodeId))
                    .Where(st => !taskNames.Contains(st.Name))
                    .ToListAsync(cancellationToken);
            }

            var taskIdsToExecute = unallocatedTasksInOrderOfPriority.Select(t => t.Id).ToArray();

            logger = logger.ForContext("TaskIdsToExecute", taskIdsToExecute, destructureObjects: true);
            activity?.AddTag("task_queue.num_tasks_to_execute", unallocatedTasksInOrderOfPriority.Count);

            //If we are running at capacity, check if there are any BuiltIn system tasks to execute, they get to jump the queue.
            if (numberOfTasksRunningOnCluster == maxTaskLimitForCluster &&
                numberOfTasksRunningOnNode == maxTaskLimitForNode &&
                unallocatedTasksInOrderOfPriority.Any())
            {
                var systemTaskIds = unallocatedTasksInOrderOfPriority
                    .Where(t => !BuiltInTasks.TasksThatMustExecuteInTaskCap().Contains(t.Name))
                    .Select(t => t.Id)
                    .ToList();

                logger = logger.ForContext("SystemTaskIdsToExecute", systemTaskIds, destructureObjects: true);

                // An empty filtered list returns NodeTooBusy with no ids; otherwise the filtered
                // ids are returned even though both caps are reached.
                if (systemTaskIds.None())
                {
                    logger.Verbose("Node {Node} and its cluster are at their task limit and there are no system tasks to execute.",
                        thisNode.Id);
                    return (FairnessAnswer.NodeTooBusy, []);
                }

                logger.Verbose("Node {Node} and its cluster are at their task limit but there are system tasks to execute.", thisNode.Id);
                return (FairnessAnswer.TasksCanBeExecuted, systemTaskIds);
            }

            // Any node at or over its cap that was not handled above ends here, and its queued ids
            // are returned with NodeTooBusy.
            if (numberOfTasksRunningOnNode >= maxTaskLimitForNode)
            {
                logger.Verbose("Node {Node} is too busy to run any additional tasks.", thisNode.Id);
                return (FairnessAnswer.NodeTooBusy, taskIdsToExecute);
            }

            // An empty queue is reported only once the node has spare capacity, so a full node
            // reports NodeTooBusy rather than NoTasksToExecute.
            if (unallocatedTasksInOrderOfPriority.None())
            {
                logger.Verbose("There are no tasks available for node {Node} to execute.", thisNode.Id);
                return (FairnessAnswer.NoTasksToExecute, taskIdsToExecute);
            }

            // The cluster is at or above its cap while this node still has room; the queued ids
            // are still returned.
            if (numberOfTasksRunningOnCluster >= maxTaskLimitForCluster)
            {
                logger.ForContext("TaskIds", taskIdsToExecute)
                    .Verbose("This cluster may not execute any more tasks concurrent as it is running at its licensed limit.");
                return (FairnessAnswer.ClusterLimitedByLicense, taskIdsToExecute);
            }

            // Share of the cluster cap that would be used if every listed task started. For
            // example, 2 running plus 1 queued with a cap of 10 gives 0.3. The double cast avoids
            // integer division truncating to zero.
            var estimatedWorkloadOfClusterIfAllTasksRun =
                (numberOfTasksRunningOnCluster + unallocatedTasksInOrderOfPriority.Count) /
                (double)maxTaskLimitForCluster;

            // Fraction of this node's cap in use; for example, 3 of 4 gives 0.75.
            var currentWorkloadOfThisNode =
                numberOfTasksRunningOnNode / (double)maxTaskLimitForNode;

            activity?.AddTag("task_queue.cluster_prospective_workload", estimatedWorkloadOfClusterIfAllTasksRun);
            activity?.AddTag("task_queue.node_workload", currentWorkloadOfThisNode);

            // If this node is already running over-capacity relative to the cluster, only allow tasks assigned to this node to run
            if (currentWorkloadOfThisNode > estimatedWorkloadOfClusterIfAllTasksRun)
            {
                var taskIdsThatMustRunOnThisNode = unallocatedTasksInOrderOfPriority
                    .Where(task => task.ServerNodeId != null && string.Equals(task.ServerNodeId, thisNode.Id))
                    .Select(task => task.Id)
                    .ToArray();

                logger = logger.ForContext("TaskIdsThatMustRunOnThisNode", taskIdsThatMustRunOnThisNode);
                activity?.AddTag("task_queue.num_tasks_to_execute_on_node", taskIdsThatMustRunOnThisNode.Length);

                // If no tasks are pinned to this node, it returns BackOff together with the full
                // queued list.
                if (taskIdsThatMustRunOnThisNode.None())
                {
                    logger.Verbose("Node {Node} is limiting its workload and will not currently execute more tasks.",
                        thisNode.Id);
                    return (FairnessAnswer.BackOff, taskIdsToExecute);
                }

                logger.Verbose(
                    "Node {Node} is limiting its workload as its current workload {CurrentWorkload} is greater than the prospective cluster workload {ProspectiveClusterWorkload} but can execute more tasks.",
                    thisNode.Id, currentWorkloadOfThisNode, estimatedWorkloadOfClusterIfAllTasksRun);
                return (FairnessAnswer.TasksCanBeExecuted, taskIdsThatMustRunOnThisNode);
            }

            logger.Verbose("Node {Node} can execute more tasks.", thisNode.Id);
            return (FairnessAnswer.TasksCanBeExecuted, taskIdsToExecute);
        }

        /// <summary>
        /// Returns the same span used as the query's lookahead.
        /// </summary>
        public TimeSpan NextPollWaitTimeSpan()
        {
            return TaskWindowTimeSpan;
        }

        public TimeSpan ErrorBackOffTimeSpan()
        {
            return ErrorTimeSpan;
        }

        /// <summary>
        /// Runs inside the caller's transaction, so it shares read-uncommitted isolation with the
        /// node count and the queue listing.
        /// </summary>
        internal async Task<int> GetNumberOfTasksRunningOnCluster(IRawRelationalTransaction transaction,
            CancellationToken cancellationToken)
        {
            return await transaction.ScalarAsync<int>(new NumberOfTasksRunningOnClusterSqlStatement(logger).GetSqlStatement(), cancellationToken);
        }

        /// <summary>
        /// Same pattern as the cluster count, scoped to the given node's id.
        /// </summary>
        internal async Task<int> GetNumberOfTasksRunningOnNode(CalvaDorNode node,
            IRawRelationalTransaction transaction, CancellationToken cancellationToken)
        {
            return await transaction.ScalarAsync<int>(new NumberOfTasksRunningOnNodeSqlStatement(logger, node.Id).GetSqlStatement(),
                cancellationToken);
        }
    }
}
