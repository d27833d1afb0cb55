using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.Tasks;
using Octopus.Shared;
using Octopus.Shared.Configuration;

namespace CalvaDor.Orchestration.Targets.OfflineDrop
{
    /// <summary>
    /// Creates a batch that ties the target, the endpoint, the current task id and the server home
    /// directory together.
    /// </summary>
    public class OfflineDropTargetFactory
    {
        readonly ITaskContext taskContext;
        readonly IHomeConfiguration homeConfiguration;

        public OfflineDropTargetFactory(ITaskContext taskContext, IHomeConfiguration homeConfiguration)
        {
            this.taskContext = taskContext;
            this.homeConfiguration = homeConfiguration;
        }

        public OfflineDropBatch CreateBatch(string targetId, ExecutionsOfflineDropEndpoint endpoint)
        {
            return new OfflineDropBatch(targetId, endpoint, taskContext.TaskId, homeConfiguration.HomeDirectory);
        }
    }
}
