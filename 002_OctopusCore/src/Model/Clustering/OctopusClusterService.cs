/*
 * Keeps this server's record in a cluster of nodes held in a relational store, and cleans up after
 * nodes that stop reporting. A heartbeat loads or creates the node row under the id built from the
 * configured node name, then refreshes or inserts its status row; elsewhere liveness is judged by
 * each status's IsAlive against the clock. Other nodes that are online but no longer alive are set
 * offline, tasks on offline or deleted nodes are flagged or failed with an Errored event in the
 * same transaction, and stale worker leases are deleted. Capacity queries sum MaxConcurrentTasks
 * over alive execution-capable nodes and cap the result by license limits.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Licensing;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.Machines.Workers;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Tasks;
using Octopus.Core.WebPortal;
using Octopus.CoreUtilities.Extensions;
using Octopus.Shared.Util;
using Octopus.Tentacle.Contracts;
using Octopus.Time;
using Serilog;
using Task = System.Threading.Tasks.Task;

namespace Octopus.Core.Model.Clustering
{
    public class OctopusClusterService : IOctopusClusterService
    {
        /// <summary>
        /// Consulted only when a caller passes null license limits, as the heartbeat does when it
        /// creates a new node.
        /// </summary>
        ICachedLicenseChecker licenseChecker;
        readonly ILogger logger;
        readonly IRawRelationalStore store;
        readonly IClock clock;
        readonly IWebConfigurationMemento webConfigurationMemento;
        readonly IRawEventStore eventStore;
        /// <summary>
        /// Read once at construction; every current-node id and status lookup is built from it
        /// through CalvaDorNode.BuildId, so a different configured name leads to a different node
        /// row.
        /// </summary>
        readonly string serverNodeName;
        readonly ISqlConnectionMaxPoolSizeProvider sqlConnectionMaxPoolSizeProvider;
        readonly ResilientExecutionsFeatureToggle resilientExecutionsFeatureToggle;
        readonly IIdAllocator idAllocator;
        readonly ServiceModeProvider serviceModeProvider;
        readonly ISagaServerTaskNames sagaServerTaskNames;

        public OctopusClusterService(ILogger logger,
            IRawRelationalStore store,
            IClock clock,
            Octopus.Core.Configuration.IServerNodeName serverNodeNameConfiguration,
            IWebConfigurationMemento webConfigurationMemento,
            IRawEventStore eventStore,
            ICachedLicenseChecker cachedLicenseChecker,
            ISqlConnectionMaxPoolSizeProvider sqlConnectionMaxPoolSizeProvider,
            ResilientExecutionsFeatureToggle resilientExecutionsFeatureToggle,
            IIdAllocator idAllocator,
            ServiceModeProvider serviceModeProvider,
            ISagaServerTaskNames sagaServerTaskNames)
        {
            licenseChecker = cachedLicenseChecker;
            this.logger = logger;
            this.store = store;
            this.clock = clock;
            this.webConfigurationMemento = webConfigurationMemento;
            this.eventStore = eventStore;
            serverNodeName = serverNodeNameConfiguration.ServerNodeName;
            this.sqlConnectionMaxPoolSizeProvider = sqlConnectionMaxPoolSizeProvider;
            this.resilientExecutionsFeatureToggle = resilientExecutionsFeatureToggle;
            this.idAllocator = idAllocator;
            this.serviceModeProvider = serviceModeProvider;
            this.sagaServerTaskNames = sagaServerTaskNames;
        }

        public TimeSpan GetHeartbeatSleepTime()
        {
            return CalvaDorNodeStatus.HeartBeatInterval;
        }

        /// <summary>
        /// Never lets an error escape. A cancellation caused by this token is dropped silently, and
        /// any other exception, including a cancellation from another source, is logged before the
        /// call returns normally.
        /// </summary>
        public async Task TryHeartbeat(CancellationToken cancellationToken)
        {
            try
            {
                await UpdateNodeStatus(cancellationToken);
                // Reached only after the status update has committed, so a failed heartbeat leaves
                // the web configuration memento as it was.
                webConfigurationMemento.Reset();
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // no op, we're shutting down
            }
            catch (Exception exception)
            {
                logger.Error(exception, "This CalvaDor node called {ServerNodeName} failed to heartbeat", serverNodeName);
            }
        }

        public async Task<CalvaDorNodeStatus> GetCurrentNodesStatus(CancellationToken cancellationToken)
        {
            using var transaction = await store.BeginTransactionAsync("OctopusClusterService.GetCurrentNodesStatus", cancellationToken, IsolationLevel.ReadCommitted);
            return await GetCurrentNodesStatus(transaction, cancellationToken);
        }

        /// <summary>
        /// Returns null when this node has no status row yet, as is the case before its first
        /// successful heartbeat inserts one.
        /// </summary>
        public async Task<CalvaDorNodeStatus> GetCurrentNodesStatus(IReadQueryExecutor transaction, CancellationToken cancellationToken)
        {
            var nodeId = CalvaDorNode.BuildId(serverNodeName);
            return await transaction.Query<CalvaDorNodeStatus>()
                .Where(status => status.CalvaDorNodeId == nodeId)
                .FirstOrDefaultAsync(cancellationToken);
        }

        /// <summary>
        /// Only statuses still flagged online but no longer alive are changed. This node is
        /// excluded by id in the database query, while IsAlive runs in memory after the rows are
        /// loaded and reads the clock once for each status.
        /// </summary>
        public async Task SetOtherUnresponsiveNodesOffline(CancellationToken cancellationToken)
        {
            using var transaction = await store.BeginTransactionAsync("OctopusClusterService.SetOtherUnresponsiveNodesOffline", cancellationToken, IsolationLevel.ReadCommitted);
            foreach (var nodeStatus in (await transaction.Query<CalvaDorNodeStatus>()
                         .Where(status => status.CalvaDorNodeId != CalvaDorNode.BuildId(serverNodeName))
                         .ToListAsync(cancellationToken))
                     .Where(nodeStatus => nodeStatus.IsOnline && !nodeStatus.IsAlive(clock.GetUtcTime())))
            {
                logger.Information("Marking node {CalvaDorNodeId} as offline because there has been no heartbeat since {LastSeen}", nodeStatus.CalvaDorNodeId, nodeStatus.LastSeen);
                nodeStatus.SetOffline();
                transaction.Update(nodeStatus);
            }
            await transaction.CommitAsync(cancellationToken);
        }

        public async Task SetCurrentNodeOffline(CancellationToken cancellationToken)
        {
            using var transaction = await store.BeginTransactionAsync("OctopusClusterService.SetCurrentNodeOffline", cancellationToken, IsolationLevel.ReadCommitted);

            var currentNodeStatus = await GetCurrentNodesStatus(transaction, cancellationToken);
            // With no status row there is nothing to mark, so the method returns without updating
            // or committing.
            if (currentNodeStatus == null)
            {
                return;
            }

            logger.Information("Setting current server node as offline");
            currentNodeStatus.SetOffline();
            transaction.Update(currentNodeStatus);
            await transaction.CommitAsync(cancellationToken);
        }

        public string GetCurrentNodeName()
        {
            return serverNodeName;
        }

        public async Task<CalvaDorNode> GetCurrentNode(CancellationToken cancellationToken)
        {
            using var transaction = await store.BeginTransactionAsync("OctopusClusterService.GetCurrentNode", cancellationToken, IsolationLevel.ReadCommitted);
            return await GetCurrentNode(transaction, cancellationToken);
        }

        /// <summary>
        /// Loads by the built id; callers treat a null result as a node that has not yet been
        /// created by a heartbeat.
        /// </summary>
        public async Task<CalvaDorNode> GetCurrentNode(IReadQueryExecutor transaction, CancellationToken cancellationToken)
        {
            return await transaction.LoadAsync<CalvaDorNode, string>(CalvaDorNode.BuildId(serverNodeName), cancellationToken);
        }

        // The same reads inside this service's own raw transactions.
        async Task<CalvaDorNodeStatus> GetCurrentNodesStatus(IRawReadQueryExecutor transaction, CancellationToken cancellationToken)
        {
            var nodeId = CalvaDorNode.BuildId(serverNodeName);
            return await transaction.Query<CalvaDorNodeStatus>()
                .Where(status => status.CalvaDorNodeId == nodeId)
                .FirstOrDefaultAsync(cancellationToken);
        }

        async Task<CalvaDorNode> GetCurrentNode(IRawReadQueryExecutor transaction, CancellationToken cancellationToken)
        {
            return await transaction.LoadAsync<CalvaDorNode, string>(CalvaDorNode.BuildId(serverNodeName), cancellationToken);
        }

        /// <summary>
        /// Both tables are read whole and joined in memory: the ids of statuses alive at the
        /// current time are collected, then the nodes with those ids are kept. A node without a
        /// status row is left out, and a status without a matching node row adds nothing.
        /// </summary>
        public async Task<List<CalvaDorNode>> GetAllActiveNodes(CancellationToken cancellationToken)
        {
            using var transaction = await store.BeginTransactionAsync("OctopusClusterService.GetAllActiveNodes", cancellationToken, IsolationLevel.ReadCommitted);
            var nodeStatuses = (await transaction
                    .Query<CalvaDorNodeStatus>()
                    .ToListAsync(cancellationToken))
                .Where(status => status.IsAlive(clock.GetUtcTime()))
                .Select(nodeStatus => nodeStatus.CalvaDorNodeId)
                .ToArray();
            return (await transaction
                    .Query<CalvaDorNode>()
                    .ToListAsync(cancellationToken))
                .Where(node => nodeStatuses.Contains(node.Id))
                .ToList();
        }

        public async Task<List<CalvaDorNode>> GetAllActiveExecutionCapableNodes(CancellationToken cancellationToken)
        {
            using var transaction = await store.BeginTransactionAsync("OctopusClusterService.GetAllActiveExecutionableNodes", cancellationToken, IsolationLevel.ReadCommitted);
            // HasFlag accepts any mode that includes Executions, so a node running in a combined
            // mode counts too; the mode read here is the one each heartbeat writes into the status
            // row.
            var executionCapableNodeStatusIds = (await transaction.Query<CalvaDorNodeStatus>().ToListAsync(cancellationToken))
                .Where(status => status.ServiceMode.HasFlag(ServiceMode.Executions) && status.IsAlive(clock.GetUtcTime()))
                .Select(nodeStatus => nodeStatus.CalvaDorNodeId).ToArray();
            return (await transaction.Query<CalvaDorNode>().ToListAsync(cancellationToken))
                .Where(node => executionCapableNodeStatusIds.Contains(node.Id)).ToList();
        }

        /// <summary>
        /// All returns true for an empty list, so a cluster with no alive execution-capable nodes
        /// counts as draining. Otherwise it is draining when every such node is in maintenance
        /// mode, or when their summed capacity is zero or less, for example two nodes each set to 0
        /// concurrent tasks.
        /// </summary>
        public async Task<bool> IsEntireClusterDrainingTasks(CancellationToken cancellationToken)
        {
            var nodes = await GetAllActiveExecutionCapableNodes(cancellationToken);

            return nodes.All(n => n.IsInMaintenanceMode)
                   || nodes.Sum(n => n.MaxConcurrentTasks) <= 0;
        }

        /// <summary>
        /// The order of checks matters: a modelling node reports 0 before any license is read, a
        /// license that controls the node limit wins over the stored value, and only after that is
        /// the node row read.
        /// </summary>
        public async Task<int> GetCurrentNodeMaxTaskLimit(ILicenseLimits licenseLimits, CancellationToken cancellationToken)
        {
            if (serviceModeProvider.CurrentServiceMode == ServiceMode.Modelling)
            {
                return 0;
            }

            var license = licenseLimits ?? licenseChecker.CheckCurrentLicense();

            if (license.IsNodeTaskLimitControlledByLicense())
            {
                return license.GetEffectiveNodeTaskLimit();
            }

            // No row exists yet during a node's first heartbeat, so the default of 5 is returned
            // then.
            var node = await GetCurrentNode(cancellationToken);

            return node?.MaxConcurrentTasks ?? CalvaDorNode.DefaultMaxConcurrentTasks;
        }

        public async Task<int> GetClusterMaxTaskLimit(ILicenseLimits licenseLimits, CancellationToken cancellationToken)
        {
            // Capacities are summed as long and clamped before the conversion, so two nodes at
            // int.MaxValue give 4294967294, which is clamped to 2147483647 instead of overflowing.
            var currentCapacity = Convert.ToInt32(Math.Min(
                (await GetAllActiveExecutionCapableNodes(cancellationToken)).Sum(n => (long)n.MaxConcurrentTasks),
                int.MaxValue));

            var license = licenseLimits ?? licenseChecker.CheckCurrentLicense();
            if (!license.IsClusterTaskLimitControlledByLicense()) return currentCapacity;

            var licensedClusterCapacity = license.GetEffectiveClusterTaskLimit();
            // Under license control the smaller value wins: 12 active slots under a licensed limit
            // of 10 gives 10.
            return Math.Min(currentCapacity, licensedClusterCapacity);
        }

        public async Task FailRunningTasksForThisNode(CancellationToken cancellationToken)
        {
            // Skipped when this node has no row; otherwise its tasks go through the same path that
            // offline nodes use, which flags them rather than failing them.
            var currentNode = await GetCurrentNode(cancellationToken);
            if (currentNode != null)
            {
                await FailTasksForNodes(new[] { currentNode }, cancellationToken);
            }
        }

        public async Task FailRunningTasksForOfflineOrMissingNodes(CancellationToken cancellationToken)
        {
            // The offline pass and the missing pass each use their own transaction, so if the
            // second fails, the first has already committed.
            await FailRunningTasksForOfflineNodes(cancellationToken);
            await FailRunningTasksForMissingNodes(cancellationToken);
        }

        async Task FailRunningTasksForOfflineNodes(CancellationToken cancellationToken)
        {
            // Check whether there are Tasks that are running from Nodes that are now offline
            logger.Information("Checking for tasks that are currently running on nodes that are offline or missing...");

            List<CalvaDorNodeStatus> nodeStatuses;
            List<CalvaDorNode> calvaDorNodes;
            // Statuses and nodes are read in one transaction that is disposed before filtering, so
            // FailTasksForNodes works on this snapshot in a new transaction.
            using (var transaction = await store.BeginTransactionAsync("OctopusClusterService.FailRunningTasksForOfflineNodes", cancellationToken, IsolationLevel.ReadCommitted))
            {
                nodeStatuses = await transaction.Query<CalvaDorNodeStatus>().ToListAsync(cancellationToken);
                calvaDorNodes = await transaction.Query<CalvaDorNode>().ToListAsync(cancellationToken);
            }

            // A node counts as offline when its status is not alive at the current time. Nodes
            // without a status row are not included, and this node itself is not excluded.
            var offlineNodes = calvaDorNodes
                .Where(node => nodeStatuses.Any(nodeStatus => node.Id == nodeStatus.CalvaDorNodeId && !nodeStatus.IsAlive(clock.GetUtcTime())))
                .ToArray();

            if (offlineNodes.None())
            {
                logger.Information("There are no offline nodes");
                return;
            }

            await FailTasksForNodes(offlineNodes, cancellationToken);
        }

        /// <summary>
        /// All task updates and events written here commit together in one transaction; when no
        /// task matches, an empty transaction is committed.
        /// </summary>
        async Task FailTasksForNodes(CalvaDorNode[] nodes, CancellationToken cancellationToken)
        {
            // Update Tasks that are still marked "Running" using the Offline Node
            var nodeIds = nodes.Select(node => node.Id);

            using var transaction = await store.BeginTransactionAsync("OctopusClusterService.FailTasksForNodes", cancellationToken, IsolationLevel.ReadCommitted);

            var serverTaskStates = ServerTaskStates.Running;

            // Kept as an unexecuted query, it becomes a subquery of the load below, so the
            // database selects task ids by node id and state before the full rows are fetched.
            var runningServerTaskIds = transaction
                .Query<ServerTask>()
                .Where(task => task.ServerNodeId != null && task.ServerNodeId != string.Empty)
                .Where(task => nodeIds.Contains(task.ServerNodeId))
                .Where(task => serverTaskStates.Contains(task.State))
                .Select(task => task.Id);

            var runningTasks = await transaction
                .Query<ServerTask>()
                .Where(task => runningServerTaskIds.Contains(task.Id))
                .ToListAsync(cancellationToken);

            // Each loaded task's ServerNodeId was matched against these node ids, so the First
            // lookup below always finds its node.
            foreach (var task in runningTasks)
            {
                // This will fail the task, but wait for the Node to come back online before terminating the Task
                var node = nodes.First(x => x.Id == task.ServerNodeId);
                logger.Information("Setting task {ServerTaskId} to {OfflineDropReason} because it was running on offline node {ServerNodeId}", task.Id, OfflineDropReason.TaskTimedOut, node.Id);
                // The task is only flagged here (the current task holds no offline state of its own, so
                // it stays as it is); ending it is left to the node when it starts again, as the event
                // message tells the user.

                transaction.Update(task);

                // The event goes through the same transaction, so it is saved only when the commit
                // below succeeds, together with the task updates.
                await eventStore.StoreAsync(transaction,
                    Event.Build(EventCategory.Errored).WithMessage("Could not complete the task because {0} went offline unexpectedly. {0} will end that task on startup. Go to {0} > Status to force fail these tasks.", node.Name)
                        .Append("Task ")
                        .AppendReference(task.Name, task.Id)
                        .ForModel(task), cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);
        }

        async Task FailRunningTasksForMissingNodes(CancellationToken cancellationToken)
        {
            // Find and fail any currently running or queued tasks that are running on nodes that no longer exist
            using var transaction = await store.BeginTransactionAsync("OctopusClusterService.FailRunningTasksForMissingNodes", cancellationToken, IsolationLevel.ReadCommitted);
            // Ids of all node rows, whether alive or not; a task counts as orphaned only when its
            // node id matches none of them.
            var serverNodeIds = (await transaction.Query<CalvaDorNode>().ToListAsync(cancellationToken)).Select(x => x.Id);

            // Unlike the offline pass, queued tasks are caught too, but Cancelling tasks are not.
            var runningTasks = await transaction
                .Query<ServerTask>()
                .Where(t => t.ServerNodeId != string.Empty)
                .Where(t => t.ServerNodeId != null)
                .Where(t => !serverNodeIds.Contains(t.ServerNodeId))
                .Where(t => ServerTask.RunningStates.Contains(t.State))
                .ToListAsync(cancellationToken);

            // Tasks whose name is in the saga task name list are left untouched: they are not
            // failed, logged or recorded as events.
            var sagaTaskNames = sagaServerTaskNames.GetNames();
            var notSagaTasks = runningTasks.Where(t => !sagaTaskNames.Contains(t.Name));
            foreach (var task in notSagaTasks)
            {
                logger.Information("Setting task {ServerTaskId} to {OfflineDropReason} because it was running on missing node {ServerNodeId}", task.Id, OfflineDropReason.NodeNoLongerExistsInCluster, task.ServerNodeId);
                // Unlike the offline pass, the task is failed here, with the current time and a
                // message naming the node that no longer exists.
                task.Fail($"The task was running on node {task.ServerNodeId}, which no longer exists in the cluster.", clock.GetUtcTime());
                transaction.Update(task);

                await eventStore.StoreAsync(transaction,
                    Event.Build(EventCategory.Errored).WithMessage("Could not complete the task because node {0} went missing unexpectedly. It is likely that this node was deleted.", task.ServerNodeId)
                        .Append("Task ")
                        .AppendReference(task.Name, task.Id)
                        .ForModel(task), cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);
        }

        /// <summary>
        /// Keeps only leases whose TaskId belongs to a task that has a node and is in one of the
        /// Running states. Every other lease, including one whose task is queued without a node, is
        /// deleted in one transaction.
        /// </summary>
        public async Task RemoveStaleWorkerLeases(CancellationToken cancellationToken)
        {
            using var transaction = await store.BeginTransactionAsync("OctopusClusterService.RemoveStaleWorkerLeases", cancellationToken, IsolationLevel.ReadCommitted);

            var serverTaskStates = ServerTaskStates.Running;
            // Unexecuted query; a lease survives only if its task is Executing or Cancelling on
            // some node.
            var runningServerTaskIds = transaction.Query<ServerTask>()
                .Where(task => task.ServerNodeId != null && task.ServerNodeId != string.Empty)
                .Where(task => serverTaskStates.Contains(task.State))
                .Select(task => task.Id);

            // Clean up orphaned worker leases
            var staleWorkerTaskLeases = await transaction
                .Query<WorkerTaskLease>()
                .Where(lease => !runningServerTaskIds.Contains(lease.TaskId))
                .ToListAsync(cancellationToken);

            foreach (var lease in staleWorkerTaskLeases)
                transaction.Delete(lease);

            await transaction.CommitAsync(cancellationToken);
        }

        /// <summary>
        /// Called from TryHeartbeat. The node row, its Created event and the status row are written
        /// in one transaction, so a first heartbeat that fails leaves none of them behind.
        /// </summary>
        async Task UpdateNodeStatus(CancellationToken cancellationToken)
        {
            using var transaction = await store.BeginTransactionAsync("OctopusClusterService.UpdateNodeStatus", cancellationToken, IsolationLevel.ReadCommitted);

            var nodeId = CalvaDorNode.BuildId(serverNodeName);
            // A null result means no node row exists yet for this name, so one is created below.
            var node = transaction.Load<CalvaDorNode>(nodeId);

            if (node == null)
            {
                // This node has just been started, so let's create it now
                var maxConcurrentTasks = await GetCurrentNodeMaxTaskLimit(null, cancellationToken);
                // The limit comes from GetCurrentNodeMaxTaskLimit with no license override, so a
                // new node starts at 0 in modelling mode, at the licensed node limit when one
                // applies, and at 5 otherwise.
                node = new CalvaDorNode(serverNodeName, maxConcurrentTasks);
                await transaction.InsertAsync(node, cancellationToken);
                await eventStore.StoreAsync(transaction, Event.Build(EventCategory.Created).Append(node.GetType().DisplayName()).Append(" ").AppendReference(node.Name, node.Id).Append(" was created").ForModel(node), cancellationToken);
            }

            var currentNodeStatus = await GetCurrentNodesStatus(transaction, cancellationToken);
            // Pool size and service mode are written on every heartbeat; the stored mode is what
            // GetAllActiveExecutionCapableNodes checks for the Executions flag.
            var maxSqlConnectionPoolSize = sqlConnectionMaxPoolSizeProvider.GetMaxPoolSize();
            var serviceMode = serviceModeProvider.CurrentServiceMode;

            // If we're not the first node to check in, but can't find this node's status, then previous state was deleted.
            // Add the node status again with previous state info (last restarted it MIGHT error later, but that's ok).
            if (currentNodeStatus != null)
            {
                currentNodeStatus.OnlineUpdate(clock.GetUtcTime(), maxSqlConnectionPoolSize, serviceMode);
                transaction.Update(currentNodeStatus);
            }
            else
            {
                // The status row gets a freshly allocated id, while the node row's id is derived
                // from the name.
                var nodeStatusId = await idAllocator.AllocateIdAsync<CalvaDorNodeStatus, string>(cancellationToken);
                var nodeStatus = new CalvaDorNodeStatus(nodeStatusId, node, clock.GetUtcTime(), maxSqlConnectionPoolSize, serviceMode);
                await transaction.InsertAsync(nodeStatus, cancellationToken);
            }

            await transaction.CommitAsync(cancellationToken);
        }

        /// <summary>
        /// The token is not used; this is the same Modelling check that makes
        /// GetCurrentNodeMaxTaskLimit return 0.
        /// </summary>
        public bool IsRunningAsModellingNode(CancellationToken cancellationToken)
        {
            return serviceModeProvider.CurrentServiceMode == ServiceMode.Modelling;
        }
    }
}
