/*
 * Declares one asynchronous call that returns the ITaskLog for a single action on a single target.
 * It takes the plan, step, action and target, the target's existing task log and a worker name.
 */
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers
{
    public interface ITaskLogForActionAndTarget
    {
        Task<ITaskLog> GetTaskLogForActionAndTarget(
            ExecutionPlan plan,
            PlannedStep step,
            PlannedAction action,
            ExecutionsDeploymentTarget targetContext,
            ITaskLog taskLogForTarget,
            string workerName,
            IExecutionCancellation executionCancellation);
    }
}
