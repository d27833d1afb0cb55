/*
 * Asynchronously turns a finished action into an ExecutionOutcome, given the plan, a failure flag,
 * the planned action and the root task log.
 */
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy;

namespace CalvaDor.ExecutionsV2.Model.Executions;

public interface IActionExecutionCompletedHandler
{
    Task<ExecutionOutcome> Handle(ExecutionPlan executionPlan, bool executionHasFailed, PlannedAction plannedAction,
        ITaskLog rootTaskLog, CancellationToken cancellationToken);
}
