/*
 * Decides a step's machine selection: AllInTargetRoles when any of its actions, as judged by that
 * action's registered definition for this step, selects all target roles, and None otherwise.
 */
using System.Linq;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Model.Machines;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers;

namespace CalvaDor.ExecutionsV2.Model;

internal class ResilientMachineSelectionResolver : IMachineSelectionResolver
{
    readonly IDeploymentActionRegistry deploymentActionRegistry;

    public ResilientMachineSelectionResolver(IDeploymentActionRegistry deploymentActionRegistry)
    {
        this.deploymentActionRegistry = deploymentActionRegistry;
    }

    public async Task<MachineSelection> ResolveMachineSelection(PlannedStep step, IExecutionCancellation executionCancellation)
    {
        await Task.CompletedTask;
        // Each action is looked up in the registry and asked for its selection in the context of
        // the step.
        bool ActionRoleIsAllInTargetRoles(PlannedAction a) => MachineSelection.AllInTargetRoles == deploymentActionRegistry.GetDefinition(a).GetMachineSelection(step, a);
        // Any stops at the first match, and a step with no actions gives None.
        var hasActionWhereTargetRolesAreAll = step.Actions.Any(a => ActionRoleIsAllInTargetRoles(a));

        // Any other selection an action reports becomes None here.
        return hasActionWhereTargetRolesAreAll ? MachineSelection.AllInTargetRoles : MachineSelection.None;
    }
}
