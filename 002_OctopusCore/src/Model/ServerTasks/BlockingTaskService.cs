#nullable enable

using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Octopus.Core.Persistence;
using Octopus.Core.Resources;

namespace Octopus.Core.Model.ServerTasks;

/// <summary>
/// Reads which server tasks hold a task back: earlier tasks with the same concurrency tag, earlier
/// Tentacle or Calamari upgrades in the same environment, and the tasks running on the cluster or on
/// one node. Every query ignores the query filters, so tasks of every space are seen.
/// </summary>
public class BlockingTaskService : IBlockingTaskService
{
    /// <summary>
    /// Tasks in these states still hold their slot: not yet started, waiting, running or shutting
    /// down.
    /// </summary>
    static readonly ServerTaskState[] TaskBlockingStates =
    {
        ServerTaskState.Executing,
        ServerTaskState.Cancelling,
        ServerTaskState.Queued,
        ServerTaskState.New
    };

    static readonly string[] UpgradeTaskNames =
    {
        BuiltInTasks.Upgrade.Name,
        BuiltInTasks.UpdateCalamari.Name
    };

    readonly IReadOnlyDocumentStore<ServerTask, string> serverTaskStore;
    readonly IReadOnlyDocumentStore<Interruption, string> interruptionStore;

    public BlockingTaskService(
        IReadOnlyDocumentStore<ServerTask, string> serverTaskStore,
        IReadOnlyDocumentStore<Interruption, string> interruptionStore)
    {
        this.serverTaskStore = serverTaskStore;
        this.interruptionStore = interruptionStore;
    }

    /// <summary>
    /// A task without a concurrency tag is never blocked by one. A task stopped on a pending
    /// interruption waits for a person, so it is left out and cannot stall later tasks.
    /// </summary>
    public async Task<ServerTask[]> GetBlockingTasksByConcurrencyTag(ServerTask task, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(task.ConcurrencyTag)) return [];

        var queueTime = task.QueueTime;
        var concurrencyTag = task.ConcurrencyTag;
        var tasks = await serverTaskStore.Query()
            .IgnoreQueryFilters()
            .Where(x => x.QueueTime < queueTime
                        && TaskBlockingStates.Contains(x.State)
                        && x.ConcurrencyTag == concurrencyTag
                        && x.Id != task.Id)
            .ToListAsync(cancellationToken);

        if (tasks.Count == 0) return [];

        var taskIds = tasks.Select(t => t.Id).ToArray();
        var interruptedTaskIds = await interruptionStore.Query()
            .IgnoreQueryFilters()
            .Where(x => taskIds.Contains(x.TaskId) && x.Status == InterruptionStatus.Pending)
            .Select(x => x.TaskId)
            .ToListAsync(cancellationToken);

        return tasks.Where(t => !interruptedTaskIds.Contains(t.Id)).ToArray();
    }

    /// <summary>
    /// Earlier upgrade tasks, still active, scoped to the environment of the given task. A task
    /// with no environment has none.
    /// </summary>
    public async Task<ServerTask[]> GetUpgradeTasksInSameEnvironment(ServerTask task, CancellationToken cancellationToken)
    {
        if (task.EnvironmentId is null) return [];

        var queueTime = task.QueueTime;
        var environmentId = task.EnvironmentId;
        var tasks = await serverTaskStore.Query()
            .IgnoreQueryFilters()
            .Where(x => x.QueueTime < queueTime
                        && TaskBlockingStates.Contains(x.State)
                        && UpgradeTaskNames.Contains(x.Name)
                        && x.EnvironmentId == environmentId
                        && x.Id != task.Id)
            .ToListAsync(cancellationToken);

        return tasks.ToArray();
    }

    public Task<ServerTask[]> GetAllRunningTasks(CancellationToken cancellationToken)
    {
        return GetRunningServerTasks(null, cancellationToken);
    }

    public Task<ServerTask[]> GetAllRunningTasksOnNode(string nodeId, CancellationToken cancellationToken)
    {
        return GetRunningServerTasks(nodeId, cancellationToken);
    }

    /// <summary>
    /// A null nodeId means every node; otherwise only tasks executing on that node are returned.
    /// </summary>
    async Task<ServerTask[]> GetRunningServerTasks(string? nodeId, CancellationToken cancellationToken)
    {
        var query = serverTaskStore.Query()
            .IgnoreQueryFilters()
            .Where(x => x.State == ServerTaskState.Executing);

        if (nodeId != null)
            query = query.Where(x => x.ServerNodeId == nodeId);

        return (await query.ToListAsync(cancellationToken)).ToArray();
    }
}
