/*
 * Holds the context for running one action against one in-context target. Most values are read
 * through MachineExecutionProps, and task logs for the in-context and root correlations are built
 * on demand. GetPlannedAction finds the planned action for the current target.
 */
using System;
using System.Linq;
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.MessageContracts.Diagnostics;
using CalvaDor.MessageContracts.Features.Machines;
using CalvaDor.Orchestration.ServerTasks.Deploy;

namespace CalvaDor.ExecutionsV2.Model.ExecutionProps;

public record ActionExecutionProps(
    MachineExecutionProps MachineExecutionProps,
    MachineExecutionId MachineExecutionId,
    MachineId InContextTargetId,
    CorrelationId InContextCorrelationId,
    CorrelationId RootCorrelationId)
{
    public ITaskLogFactory TaskLogFactory => MachineExecutionProps.TaskLogFactory;
    public PlannedStep PlannedStep => MachineExecutionProps.PlannedStep;
    public ExecutionPlan DeploymentPlan => MachineExecutionProps.DeploymentPlan;
    public BaseExecutionPlanner DeploymentPlanner => MachineExecutionProps.DeploymentPlanner;
    /// <summary>
    /// Each read calls TaskLogFactory.Create again, because nothing is cached on the record. The
    /// same holds for RootTaskLog.
    /// </summary>
    public ITaskLog InContextTaskLog => TaskLogFactory.Create(InContextCorrelationId);
    public ITaskLog RootTaskLog => TaskLogFactory.Create(RootCorrelationId);
    
    public StepExecutionId StepExecutionId => MachineExecutionProps.StepExecutionId;
    public StepExecutionProps StepExecutionProps => MachineExecutionProps.StepExecutionProps;

    /// <summary>
    /// Matches on both target and action id, so the same action planned for another machine is not
    /// returned. A missing match throws rather than yielding null.
    /// </summary>
    public PlannedAction GetPlannedAction(string plannedActionId) =>
        PlannedStep.Actions.FirstOrDefault(a => a.MachineId == InContextTargetId?.Value && a.ActionId == plannedActionId)
            ?? throw new InvalidOperationException($"Action {plannedActionId} for deployment target {InContextTargetId} was supposed to exist, but was not found.");
}
