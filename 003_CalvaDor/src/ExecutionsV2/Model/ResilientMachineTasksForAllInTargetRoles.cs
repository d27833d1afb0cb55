/*
 * Resolves the targets for a step that runs on all targets in its roles. It picks the first action
 * whose registered definition selects AllInTargetRoles and asks the planner for target criteria
 * for that action. It then fetches all matching targets and wraps each one as a planned future
 * block that uses the step's task logs. The raw targets are recorded on the step, and the caller
 * gets the planned targets together with the chosen action.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Model.Machines;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers;

namespace CalvaDor.ExecutionsV2.Model;

public class ResilientMachineTasksForAllInTargetRoles : IMachineTasksForAllInTargetRoles
{
    private readonly IExecutionsDeploymentTargetFinder machineFinder;
    private readonly IDeploymentActionRegistry deploymentActionRegistry;

    public ResilientMachineTasksForAllInTargetRoles(IExecutionsDeploymentTargetFinder machineFinder, IDeploymentActionRegistry deploymentActionRegistry)
    {
        this.machineFinder = machineFinder;
        this.deploymentActionRegistry = deploymentActionRegistry;
    }

    public async Task<(IReadOnlyCollection<Planned<ExecutionsDeploymentTarget>>
        machines, PlannedAction action)> GetMachineTasksForAllInTargetRoles(ExecutionPlan plan,
        BaseExecutionPlanner planner,
        PlannedStep step,
        ITaskLog stepTaskLog,
        ITaskLogFactory taskLogFactory,
        string workerName,
        IExecutionCancellation executionCancellation)
    {
        await Task.CompletedTask;
        // First throws if no action selects AllInTargetRoles, so this is only valid for steps the
        // machine selection resolver has already classed that way.
        var machineBasedAction = step.Actions.First(a =>
            MachineSelection.AllInTargetRoles == deploymentActionRegistry.GetDefinition(a).GetMachineSelection(step, a));
        var deploymentTargetCriteria = planner.CreateDeploymentTargetCriteria(machineBasedAction);
        // The targets are materialised once, so the same array feeds both the planned blocks and
        // the step.
        var machines = (await machineFinder.FindAll(deploymentTargetCriteria, executionCancellation.OperationCancellationToken)).ToArray();
        var selected = machines
            .Select(m => Planned.CreateFutureBlock(m, m.Name, stepTaskLog, taskLogFactory))
            .ToArray();

        // The step keeps the plain targets, while the caller receives the Planned wrappers.
        step.ForTargets(machines);
        return (selected, machineBasedAction);
    }
}
