/*
 * Declares one asynchronous call that takes the plan, planner, step, two task-log inputs and a
 * worker name. It returns a tuple of planned deployment targets and a PlannedAction.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.ExecutionsV2.Model;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers;

public interface IMachineTasksForAllInTargetRoles
{
    /// <summary>
    /// The tuple pairs the whole collection of machines with a single action.
    /// </summary>
    Task<(IReadOnlyCollection<Planned<ExecutionsDeploymentTarget>> machines, PlannedAction action)> GetMachineTasksForAllInTargetRoles(
        ExecutionPlan plan,
        BaseExecutionPlanner planner,
        PlannedStep step,
        ITaskLog stepTaskLog,
        ITaskLogFactory taskLogFactory,
        string workerName,
        IExecutionCancellation executionCancellation);
}
