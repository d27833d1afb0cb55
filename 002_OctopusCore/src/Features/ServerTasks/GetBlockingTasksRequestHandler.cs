/*
 * Explains why a queued task is waiting, as two lists of task resources. TasksInQueue holds tasks
 * sharing its concurrency tag plus upgrade tasks in the same environment, sorted by scheduling
 * order. TasksAtLimit holds running tasks that fill the cluster or the current node, and is filled
 * only for task names that must execute within the task cap. A task that is not queued gets an
 * empty response.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Features.ServerTasks.Mapping;
using MessageContracts = Octopus.Core.Features.ServerTasks.MessageContracts;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;
using CalvaDor.Extensibility.Mediator;

namespace Octopus.Core.Features.ServerTasks
{
    public class GetBlockingTasksRequestHandler : IHandleRequest<MessageContracts.GetBlockingTasksRequest, MessageContracts.GetBlockingTasksResponse>
    {
        readonly IReadOnlyDocumentStore<ServerTask, string> serverTaskStore;
        readonly IBlockingTaskService blockingTaskService;
        readonly IOctopusClusterService clusterService;
        readonly ICreateTaskResourceFromServerTask taskResourceFromServerTaskCreator;

        public GetBlockingTasksRequestHandler(
            IReadOnlyDocumentStore<ServerTask, string> serverTaskStore, 
            IBlockingTaskService blockingTaskService, 
            IOctopusClusterService clusterService,
            ICreateTaskResourceFromServerTask taskResourceFromServerTaskCreator)
        {
            this.serverTaskStore = serverTaskStore;
            this.blockingTaskService = blockingTaskService;
            this.clusterService = clusterService;
            this.taskResourceFromServerTaskCreator = taskResourceFromServerTaskCreator;
        }

        public async Task<MessageContracts.GetBlockingTasksResponse> Handle(MessageContracts.GetBlockingTasksRequest request, CancellationToken cancellationToken)
        {
            var task = await serverTaskStore.GetAsync(request.Id, cancellationToken);

            // Any state other than queued returns a response with its default, unset lists.
            if (!task.State.IsQueued()) return new MessageContracts.GetBlockingTasksResponse();
            
            var tasksInQueue = await GetBlockingTasks(task, cancellationToken);
            var tasksAtLimit = await GetLimitingTasks(task, cancellationToken);

            return new MessageContracts.GetBlockingTasksResponse
            {
                TasksInQueue = await taskResourceFromServerTaskCreator.CreateMany(tasksInQueue, cancellationToken),
                TasksAtLimit = await taskResourceFromServerTaskCreator.CreateMany(tasksAtLimit, cancellationToken)
            };
        }

        async Task<ServerTask[]> GetBlockingTasks(ServerTask task, CancellationToken cancellationToken)
        {
            var concurrentTasks = await blockingTaskService.GetBlockingTasksByConcurrencyTag(task, cancellationToken);
            var upgradeTasksInSameEnvironment = await blockingTaskService.GetUpgradeTasksInSameEnvironment(task, cancellationToken);

            // Concat does not remove duplicates. The order is highest weight first, then earliest
            // queue time, then id as a stable tie-break.
            return concurrentTasks
                .Concat(upgradeTasksInSameEnvironment)
                .OrderByDescending(x => x.Weight)
                .ThenBy(x => x.QueueTime)
                .ThenBy(x => x.Id)
                .ToArray();
        }

        //Tasks running on the server that block the current task from executing.
        //I.e. If the current task is a health check/upgrade, and there are tasks running on a full cluster Node,
        //gather the tasks running on that cluster node (since the health check/upgrade can't schedule until those tasks complete).
        async Task<ServerTask[]> GetLimitingTasks(ServerTask task, CancellationToken cancellationToken)
        {
            // Task names outside TasksThatMustExecuteInTaskCap never report limiting tasks and get
            // an empty array.
            var taskNames = BuiltInTasks.TasksThatMustExecuteInTaskCap();
            if (!taskNames.Contains(task.Name)) return [];

            var tasksOnFullCluster = await GetTasksRunningOnFullCluster(cancellationToken);
            var tasksOnFullNode = await GetTasksRunningOnFullNode(cancellationToken);

            // UnionBy on Id keeps one copy of any task that appears in both the cluster list and
            // the node list.
            return tasksOnFullCluster
                .UnionBy(tasksOnFullNode, t => t.Id)
                .ToArray();
        }

        async Task<ServerTask[]> GetTasksRunningOnFullNode(CancellationToken cancellationToken)
        {
            var node = await clusterService.GetCurrentNode(cancellationToken);
            // When there is no current node, there is nothing to report for the node.
            if (node is null) return [];

            var taskLimit = await clusterService.GetCurrentNodeMaxTaskLimit(null, cancellationToken: cancellationToken);
            var tasksRunningOnNode = await blockingTaskService.GetAllRunningTasksOnNode(node.Id, cancellationToken);
            // A node counts as full once its running count reaches the limit. With a limit of 5,
            // five running tasks are all returned, while four running tasks return an empty array.
            return tasksRunningOnNode.Length < taskLimit
                ? []
                : tasksRunningOnNode;
        }

        async Task<ServerTask[]> GetTasksRunningOnFullCluster(CancellationToken cancellationToken)
        {
            var taskLimit = await clusterService.GetClusterMaxTaskLimit(null, cancellationToken: cancellationToken);
            var tasksRunning = await blockingTaskService.GetAllRunningTasks(cancellationToken);
            // The same threshold applies cluster-wide: all running tasks are returned only when
            // their count is at least the cluster limit.
            return tasksRunning.Length < taskLimit
                ? []
                : tasksRunning;
        }
    }
}
