/*
 * Is a server task without arguments that hands all of its work to the cluster service, asking it
 * to fail running tasks for missing nodes. Nothing else happens here.
 */
using System.Threading;
using Nevermore;
using Octopus.Core.Model;
using Octopus.Core.Model.Clustering;
using Octopus.Core.Tasks;

namespace CalvaDor.Orchestration.Tasks
{
    public class FailOrphanedTasksArguments
    {
    }

    [TaskController("FailOrphanedTasks", typeof(FailOrphanedTasksArguments))]
    public class FailOrphanedTasksController : ITaskController
    {
        readonly IOctopusClusterService clusterService;

        public FailOrphanedTasksController(IOctopusClusterService clusterService)
        {
            this.clusterService = clusterService;
        }
        
        public void Execute()
        {
            clusterService.FailRunningTasksForMissingNodes();
        }

        public ThreadPriority ExecutionPriority => ThreadPriority.Normal;
    }
}
