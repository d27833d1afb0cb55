/*
 * After a server task is committed in the Queued state, pulses the "ServerTaskQueue" signal so the
 * task queue can pick up work without its usual delay.
 */
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Resources;
using CalvaDor.Orchestration;
using CalvaDor.Web.Infrastructure.Api;

namespace CalvaDor.Web.Api.Rules
{
    public class TaskQueueWillPop : PersistenceRule<ServerTask, TaskResource>
    {
        public override string Description => "The TaskQueue will short circut the default delay between popping the next task off the queue.";

        public IBlockingThreadCoordinator BlockingThreadCoordinator { get; set; }
        
        protected override void AfterCommit(ServerTask task, TaskResource resource, ISpecialRuleContext context)
        {
            // Tasks committed in any other state send no pulse.
            if (task.State == TaskState.Queued) 
                BlockingThreadCoordinator.Pulse("ServerTaskQueue");
        }
    }
}
