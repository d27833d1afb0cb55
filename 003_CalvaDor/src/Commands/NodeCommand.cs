/*
 * Implements an admin command that changes the current node's task cap and drain (maintenance)
 * mode, then optionally waits for its executing tasks to finish and cancels the rest. Start
 * validates the parsed options, takes a cluster-wide mutex, initialises the store and resolves the
 * node from its configured name. UpdateServerNode then creates or updates the stored node record
 * and writes a matching event. WaitForNodeToDrain polls the task and node-status stores through
 * WaitForTasksToFinish. If tasks remain and --cancel-tasks was given, CancelRunningTasks requests
 * cancellation and polls again for the cancel wait. The option fields are set during parsing and
 * read by every later step.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Initialization;
using Octopus.Core.Model.Clustering;
using TaskState = Octopus.Core.Model.ServerTasks.ServerTaskState;
using Octopus.Core.Model.Events;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Persistence;
using Octopus.Core.Persistence.Database.Functions.Relational.Queryable;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Threading;
using Octopus.CoreUtilities.Extensions;
using Octopus.Shared;
using Octopus.Shared.Configuration.Instances;
using Octopus.Shared.Startup;
using Octopus.Shared.Util;
using Octopus.Time;
using Serilog;

namespace CalvaDor.Commands
{
    public class NodeCommand : AbstractStandardCommand
    {
        readonly Lazy<IStoreInitializer> storeInitializer;
        readonly Lazy<IServerNodeName> serverNodeNameConfiguration;
        readonly IClock clock;
        readonly ISleep sleep;
        readonly Lazy<IRawEventStore> eventStore;
        readonly Lazy<IOctopusClusterService> octopusClusterService;
        readonly ISystemScopedUnitOfWorkExecutorProvider executorProvider;
        readonly ResilientExecutionsFeatureToggle resilientExecutionsFeatureToggle;
        readonly Lazy<INonThrottledClusterWideMutex> clusterWideMutex;

        /// <summary>
        /// Nullable so that an omitted option can be told apart from an explicit value. Start
        /// treats both taskCap and drain being null as nothing to do, and
        /// SetCommandPropertiesOnNode only touches properties whose option was given.
        /// </summary>
        int? taskCap;
        bool? drain;
        /// <summary>
        /// Seconds to poll for draining; the default of 0 makes WaitForNodeToDrain skip the drain
        /// wait entirely.
        /// </summary>
        int drainWait = 0;
        /// <summary>
        /// When not given, Start resolves this to the larger of drainWait and 5 seconds.
        /// </summary>
        int? cancelWait;
        /// <summary>
        /// Set by the mere presence of --cancel-tasks. Start rejects it unless drain is true.
        /// </summary>
        bool cancelTasks;

        public NodeCommand(
            Lazy<IStoreInitializer> storeInitializer,
            Lazy<IServerNodeName> serverNodeNameConfiguration,
            ILogger logger,
            IClock clock,
            ISleep sleep,
            Lazy<IOctopusClusterService> octopusClusterService,
            IApplicationInstanceSelector instanceSelector,
            Lazy<IRawEventStore> eventStore,
            ISystemScopedUnitOfWorkExecutorProvider executorProvider,
            ResilientExecutionsFeatureToggle resilientExecutionsFeatureToggle,
            ILogFileOnlyLogger logFileOnlyLogger,
            Lazy<INonThrottledClusterWideMutex> clusterWideMutex)
            : base(instanceSelector, logger, logFileOnlyLogger)
        {
            this.storeInitializer = storeInitializer;
            this.serverNodeNameConfiguration = serverNodeNameConfiguration;
            this.clock = clock;
            this.sleep = sleep;
            this.eventStore = eventStore;
            this.octopusClusterService = octopusClusterService;
            this.executorProvider = executorProvider;
            this.resilientExecutionsFeatureToggle = resilientExecutionsFeatureToggle;
            this.clusterWideMutex = clusterWideMutex;

            // Each callback writes straight into the fields above. Start runs after parsing and
            // checks how they combine.
            Options.Add<int>("taskCap=", "Set the number of tasks the node can execute at a time", v => taskCap = v);
            Options.Add<bool>("drain=", "Set to true to prevent the node from executing more tasks", v => drain = v);
            Options.Add<int>("wait=", "Seconds to wait for node to drain tasks. This argument can only be passed if the `--drain` parameter is set to `true`. " +
                                      "Defaults to 0.", v => drainWait = v);
            Options.Add("cancel-tasks", "Cancels remaining tasks still running at the end of the drain wait period. " +
                                        "This argument can only be passed if the `--drain` parameter is set to `true`.", _ => cancelTasks = true);
            Options.Add<int>("cancel-wait=", "Seconds to wait for node to cancel tasks after the wait period. This argument can only be passed if the `--cancel-tasks` parameter is set to `true`. " +
                                             "Defaults to the same value as `--wait` if specified, otherwise 5.", v => cancelWait = v);

            Options.AddSkipDatabaseCompatabilityCheck();
            Options.AddSkipDatabaseSchemaUpgradeCheck();
        }

        protected override async Task Start(ICommandRuntime commandRuntime, CancellationToken cancellationToken)
        {
            await base.Start(commandRuntime, cancellationToken);

            if (taskCap == null && drain == null)
            {
                Logger.Information("Did not find any changes to make.");
                return;
            }

            // This is only a warning, not a failure: the wait is never used, because
            // WaitForNodeToDrain requires drain to be true.
            if (drainWait != 0 && drain != true)
                Logger.Warning("The provided `--wait` argument will be ignored as it is not relevant when not draining a node.");

            // Example: --wait=30 gives a cancel wait of 30 seconds, while --wait=2 or no --wait
            // gives 5.
            if (cancelWait == null)
                cancelWait = Math.Max(drainWait, 5); // Default to the wait time or 5, whichever is greater
            else if (!cancelTasks)
                Logger.Warning("The provided `--cancel-wait` argument will be ignored as it is not relevant when tasks are not being cancelled.");

            // This check runs before the mutex is taken and before the store is touched, so an
            // invalid combination changes nothing.
            if (cancelTasks && drain != true)
                throw new ControlledFailureException("The `--cancel-tasks` argument can only be passed if the `--drain` parameter is set to `true`.");

            // Serialises this command against other holders of the same named mutex across the
            // cluster. The finally block releases it on every path, and the null-conditional
            // tolerates Acquire returning null.
            var commandLineClusterWideMutex = await clusterWideMutex.Value.Acquire(CommandLineClusterWideMutexName, cancellationToken);
            try
            {
                // The store must be initialised before any of the store-backed executor calls
                // below run.
                await storeInitializer.Value.Initialize(cancellationToken);

                var nodeName = serverNodeNameConfiguration.Value.ServerNodeName;
                if (string.IsNullOrEmpty(nodeName))
                {
                    throw new ControlledFailureException(
                        "This CalvaDor node name has not been configured. Configure the node name using the 'configure -serverNodeName' command.");
                }

                // The in-memory node built here is stored only if no node record with its Id
                // exists yet; otherwise UpdateServerNode modifies the stored record instead.
                var maxTaskLimit = await octopusClusterService.Value.GetCurrentNodeMaxTaskLimit(null, cancellationToken);
                var node = new CalvaDorNode(nodeName, maxTaskLimit);

                // The node's new settings are stored before any waiting begins, so the drain flag
                // is already saved while tasks are watched.
                await UpdateServerNode(node, cancellationToken);

                await WaitForNodeToDrain(node, cancellationToken);

                Logger.Information("Done.");
            }
            finally
            {
                commandLineClusterWideMutex?.Dispose();
            }
        }

        /// <summary>
        /// Works in two separate executor calls. The first marks each task currently executing on
        /// this node as cancel-requested and records one event per task. The second polls for up to
        /// cancelWait seconds for those tasks to leave the Executing state.
        /// </summary>
        private async Task CancelRunningTasks(CalvaDorNode node, CancellationToken cancellationToken)
        {
            await executorProvider.GetExecutor().Execute<IDocumentStore<ServerTask, string>, IOctopusQueryExecutor>(
                async (taskStore, queryExecutor, ct) =>
                {
                    // ReadPast skips rows locked by other transactions, and UpdLock takes update
                    // locks on the rows it reads. Tasks another transaction is holding are
                    // therefore left out of this pass instead of blocking it.
                    var taskQuery = taskStore.Query()
                        .WithTableHints(TableHint.RowLock, TableHint.UpdLock,  TableHint.ReadPast)
                        .Where(t => t.State == TaskState.Executing) // Only tasks that are being executed
                        .Where(t => t.ServerNodeId == node.Id); // Where the node executing the task is set to the node being cancelled

                    // When the toggle is on, tasks on the V1 execution pipeline are excluded. This
                    // matches the filter in RunningTasksThatShouldBeCancelled, so the later poll
                    // waits on the same set of tasks.
                    if (resilientExecutionsFeatureToggle.IsEnabled)
                    {
                        taskQuery = taskQuery
                            .Where(t => t.ExecutionPipeline != ExecutionPipeline.V1);
                    }

                    var tasks = await taskQuery.ToListAsync(ct);

                    foreach (var task in tasks)
                    {
                        Logger
                            .ForContext("SpaceId", task.SpaceId)
                            .Information("Requesting cancellation of task {TaskId} {TaskDescription}", task.Id, task.Description);

                        // With cancelImmediately false this records a cancellation request rather
                        // than stopping the task here. The poll that follows waits for the task to
                        // leave Executing.
                        task.Cancel(cancelImmediately: false,
                                           clock.GetUtcTime(),
                                           "The task was executing, but was canceled as task cancellation was requested when the CalvaDor node that was executing the task was put into drain mode.");

                        // Saved without auditing; the TaskCancellationRequested event written next
                        // is the record of this change.
                        await taskStore.WithoutAuditing().Update(task, ct);

                        await eventStore.Value.StoreAsync(queryExecutor,
                            Event.Build(EventCategory.TaskCancellationRequested)
                                .Append("Task ").AppendReference(task.DescriptionUnique, task.Id).Append(" was canceled using the admin command line")
                                .ForModel(task), ct);
                    }
                }, cancellationToken, "CancelRunningTasks");

            // Passing isCancelling as true keeps the per-poll progress messages quiet. The result
            // is ignored because WaitForTasksToFinish already logs a warning for any tasks still
            // running.
            await executorProvider.GetExecutor()
                .Execute<IReadOnlyDocumentStore<ServerTask, string>, IReadOnlyDocumentStore<CalvaDorNodeStatus, string>>(
                    (taskStore, nodeStatusStore, ct) => WaitForTasksToFinish(node, nodeStatusStore, taskStore, true, TimeSpan.FromSeconds(cancelWait.GetValueOrDefault()), ct),
                    cancellationToken,
                    "CancelRunningTasks");
        }

        /// <summary>
        /// Waits only when draining with a positive --wait, and a true result (node drained or
        /// offline) ends the method. With no wait, or when tasks remain afterwards, cancellation
        /// runs if --cancel-tasks was given. For example, --drain=true --cancel-tasks with no
        /// --wait goes straight to cancellation.
        /// </summary>
        private async Task WaitForNodeToDrain(CalvaDorNode node, CancellationToken cancellationToken)
        {
            if (drain == true && drainWait > 0)
            {
                if (await executorProvider.GetExecutor().Execute<IReadOnlyDocumentStore<CalvaDorNodeStatus, string>,
                        IReadOnlyDocumentStore<ServerTask, string>, bool>(async (nodeStatusStore, taskStore, ct) =>
                    {
                        return await WaitForTasksToFinish(node, nodeStatusStore, taskStore, false, TimeSpan.FromSeconds(drainWait), ct);
                    }, cancellationToken, "WaitForNodeToDrain"))
                    return;
            }

            if (cancelTasks)
                await CancelRunningTasks(node, cancellationToken);
        }

        /// <summary>
        /// Polls every 3 seconds until maxWaitTime elapses. It returns true as soon as the node has
        /// no status record, is not alive, or has no matching executing tasks. For a 10-second
        /// limit the loop checks at about 0, 3, 6 and 9 seconds, then one final query after the
        /// deadline decides the result. A zero limit skips the loop and does only the final check.
        /// </summary>
        private async Task<bool> WaitForTasksToFinish(CalvaDorNode node, IReadOnlyDocumentStore<CalvaDorNodeStatus, string> nodeStatusStore, IReadOnlyDocumentStore<ServerTask, string> taskStore, bool isCancelling, TimeSpan maxWaitTime, CancellationToken cancellationToken)
        {
            var endTime = clock.GetUtcTime() + maxWaitTime;
            while (clock.GetUtcTime() < endTime)
            {
                var nodeStatus = nodeStatusStore.Query().AsNoTracking().FirstOrDefault(n => n.CalvaDorNodeId == node.Id);

                // An offline node is treated as fully drained even if its tasks are still marked
                // Executing.
                if (nodeStatus is null || !nodeStatus.IsAlive(clock.GetUtcTime()))
                {
                    Logger.Information("Node appears to be offline so it is considered drained.");
                    return true;
                }

                var tasks = await RunningTasksThatShouldBeCancelled(taskStore, node.Id, cancellationToken);
                if (tasks.None())
                {
                    if (!isCancelling)
                        Logger.Information("No running tasks to wait for.");
                    return true;
                }

                if (!isCancelling)
                    Logger.Information("Waiting for node to complete or cancel {TaskCount} {TasksName} ({TaskIds}).", tasks.Count, "task".Plural(tasks.Count), string.Join(", ", tasks.Select(x => x.Id)));
                // The sleep is given the command's cancellation token along with the fixed
                // 3-second interval.
                await sleep.ForAsync(TimeSpan.FromSeconds(3), cancellationToken);
            }

            // Get a final check for tasks that have failed to cancel
            var runningTasks = await RunningTasksThatShouldBeCancelled(taskStore, node.Id, cancellationToken);
            // Returns false only when tasks are still found after the deadline; in the drain case
            // this lets WaitForNodeToDrain go on to cancellation.
            if (runningTasks.None())
                return true;

            Logger.Warning("{TaskCount} {TasksName} ({TaskIds}) {Joiner} still running {CancellingStatus}.",
                runningTasks.Count, "task".Plural(runningTasks.Count), string.Join(", ", runningTasks.Select(x => x.Id)),
                runningTasks.Count == 1 ? " is" : " are",
                isCancelling ? "after cancellation has been requested" : "but wait time has completed");

            return false;
        }

        /// <summary>
        /// Uses the same lock hints and pipeline filter as the first query in CancelRunningTasks,
        /// so the poll counts the same set of tasks. Rows locked by another transaction are skipped
        /// by ReadPast and so are not counted.
        /// </summary>
        async Task<IReadOnlyList<ServerTask>> RunningTasksThatShouldBeCancelled(IReadOnlyDocumentStore<ServerTask, string> serverTaskStore, string nodeId, CancellationToken cancellationToken)
        {
            var tasks = serverTaskStore.Query()
                .WithTableHints(TableHint.RowLock, TableHint.UpdLock,  TableHint.ReadPast)
                .Where(t => t.State == TaskState.Executing)
                .Where(t => t.ServerNodeId == nodeId);

            if (resilientExecutionsFeatureToggle.IsEnabled)
            {
                tasks = tasks
                    .Where(t => t.ExecutionPipeline != ExecutionPipeline.V1);
            }

            var runningTasks = await tasks.ToListAsync(cancellationToken);

            return runningTasks;
        }

        /// <summary>
        /// Looks the node up by Id inside one executor call, then either inserts the in-memory node
        /// or modifies the stored one. In the second case only the options given on the command
        /// line change, and the values built into the in-memory node are not used.
        /// </summary>
        async Task UpdateServerNode(CalvaDorNode node, CancellationToken cancellationToken)
        {
            await executorProvider.GetExecutor().Execute<IOctopusQueryExecutor, IDocumentStore<CalvaDorNode, string>>(async (queryExecutor, serverNodeRepository, ct) =>
            {
                var existingNode = await serverNodeRepository.GetOrNullAsync(node.Id, ct);

                if (existingNode is null)
                    await CreateNewNode(queryExecutor, serverNodeRepository, node, ct);
                else
                    await UpdateExistingNode(queryExecutor, serverNodeRepository, existingNode, ct);
            }, cancellationToken, "UpdateServerNode");
        }

        /// <summary>
        /// Applies the options to the new node and writes a Created event through the same query
        /// executor. It then adds the node with auditing turned off, leaving the event as the
        /// record of the creation.
        /// </summary>
        async Task CreateNewNode(IOctopusQueryExecutor queryExecutor, IDocumentStore<CalvaDorNode, string> serverNodeRepository, CalvaDorNode node, CancellationToken cancellationToken)
        {
            Logger.Information("Creating a new CalvaDor node called {NodeName}.", node.Name);

            SetCommandPropertiesOnNode(node);

            await eventStore.Value.StoreAsync(queryExecutor, Event.Build(EventCategory.Created)
                .Append(node.GetType().DisplayName())
                .Append(" ").AppendReference(node.Name, node.Id)
                .Append(" was created using the admin command line")
                .ForModel(node), cancellationToken);

            await serverNodeRepository.Add(node, CommandOptions.WithoutAuditing(), cancellationToken);
        }

        /// <summary>
        /// Mirrors CreateNewNode, but writes a Modified event and updates the record that
        /// UpdateServerNode read.
        /// </summary>
        async Task UpdateExistingNode(IOctopusQueryExecutor queryExecutor, IDocumentStore<CalvaDorNode, string> serverNodeRepository,
            CalvaDorNode node,
            CancellationToken cancellationToken)
        {
            Logger.Information("Updating the existing node {NodeName}.", node.Name);

            SetCommandPropertiesOnNode(node);

            await eventStore.Value.StoreAsync(queryExecutor, Event.Build(EventCategory.Modified)
                .Append(node.GetType().DisplayName())
                .Append(" ").AppendReference(node.Name, node.Id)
                .Append(" was modified using the admin command line")
                .ForModel(node), cancellationToken);

            await serverNodeRepository.Update(node, CommandOptions.WithoutAuditing(), cancellationToken);
        }

        /// <summary>
        /// Only the options that were supplied are copied. --drain=false sets IsInMaintenanceMode
        /// to false, while an omitted --drain leaves the stored value as it is. GetValueOrDefault
        /// never falls back to its default here, because each branch has already checked for null.
        /// </summary>
        private void SetCommandPropertiesOnNode(CalvaDorNode node)
        {
            if (taskCap != null)
            {
                Logger.Information("Setting the task cap to {TaskCap}.", taskCap.GetValueOrDefault());
                node.MaxConcurrentTasks = taskCap.GetValueOrDefault();
            }

            if (drain != null)
            {
                Logger.Information("Setting drain mode to {DrainMode}.", drain.GetValueOrDefault());
                node.IsInMaintenanceMode = drain.GetValueOrDefault();
            }
        }
    }
}
