/*
 * Declares the single asynchronous operation that executes one PlannedStep of an ExecutionPlan,
 * given its planner and the root task log; the call returns nothing but task completion.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers
{
    public interface IPlannedStepController
    {
        Task Execute(ExecutionPlan plan, BaseExecutionPlanner planner, ITaskLog rootTaskLog, PlannedStep step, CancellationToken cancellationToken);
    }
}
