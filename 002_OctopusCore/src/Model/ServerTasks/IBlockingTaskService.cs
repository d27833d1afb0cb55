/*
 * Finds server tasks: those blocking a task through a shared concurrency tag, upgrade tasks in the
 * same environment, and running tasks across all nodes or on one node.
 */
#nullable enable

using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Model.ServerTasks;

public interface IBlockingTaskService
{
    Task<ServerTask[]> GetBlockingTasksByConcurrencyTag(ServerTask task, CancellationToken cancellationToken);
    Task<ServerTask[]> GetUpgradeTasksInSameEnvironment(ServerTask task, CancellationToken cancellationToken);
    Task<ServerTask[]> GetAllRunningTasks(CancellationToken cancellationToken);
    Task<ServerTask[]> GetAllRunningTasksOnNode(string nodeId, CancellationToken cancellationToken);
}
