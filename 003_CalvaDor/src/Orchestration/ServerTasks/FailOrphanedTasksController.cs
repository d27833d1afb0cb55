/*
 * A task controller that asks the cluster service to fail tasks still running on cluster nodes
 * that are offline or missing; it takes no settings.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.Clustering;

namespace CalvaDor.Orchestration.ServerTasks
{
    [TaskController("FailOrphanedTasks", typeof(FailOrphanedTasksArguments))]
    public class FailOrphanedTasksController : ITaskController
    {
        private readonly IOctopusClusterService clusterService;

        public FailOrphanedTasksController(
            IOctopusClusterService clusterService)
        {
            this.clusterService = clusterService;
        }

        public async Task Execute(CancellationToken cancellationToken)
        {
            // The work runs on the thread pool, and the same token is passed to Task.Run and to
            // the cluster call, so cancelling before the work starts skips it.
            await Task.Run(async () =>
            {
                await this.clusterService.FailRunningTasksForOfflineOrMissingNodes(cancellationToken);
            }, cancellationToken);
        }
    }

    /// <summary>
    /// Has no members, so scheduling this task carries no options.
    /// </summary>
    public class FailOrphanedTasksArguments
    {
    }

}
