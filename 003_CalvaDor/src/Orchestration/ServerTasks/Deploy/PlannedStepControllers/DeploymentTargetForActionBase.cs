/*
 * Decides whether a deployment target applies to an action in a planned step. Subclasses fetch the
 * target through GetDeploymentTargetForAction, and IsTargetUsed reports whether that gave one.
 * DeploymentTargetForAction is one such subclass, and it applies the shared rule in
 * GetMachineOverrideForChildSteps.
 */
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Model.Machines;
using Octopus.Core.Orchestration;
using CalvaDor.ExecutionsV2.Model.Cancellation;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers
{
    public abstract class DeploymentTargetForActionBase : IDeploymentTargetForAction
    {
        protected abstract Task<ExecutionsDeploymentTarget> GetDeploymentTargetForAction(PlannedStep step,
            ExecutionsDeploymentTarget inTargetContext,
            PlannedAction action,
            IExecutionCancellation executionCancellation);

        public async Task<bool> IsTargetUsed(PlannedStep plannedStep, 
            ExecutionsDeploymentTarget deploymentTarget, 
            PlannedAction plannedAction,
            IExecutionCancellation executionCancellation)
        {
            // A null target from the subclass means the action does not use this target.
            return null != (await GetDeploymentTargetForAction(plannedStep,
                deploymentTarget,
                plannedAction,
                executionCancellation));
        }

        /// <summary>
        /// Returns the target when the action's definition selects machines for this step. It also
        /// returns the target when the selection is None, provided the step has more than one
        /// action and the definition overrides the machine for child actions. Otherwise it returns
        /// null.
        /// </summary>
        protected ExecutionsDeploymentTarget GetMachineOverrideForChildSteps(PlannedStep step,
            ExecutionsDeploymentTarget deploymentTarget,
            PlannedAction action,
            IDeploymentActionRegistry definitions)
        {
            var def = definitions.GetDefinition(action);
            var hasMultipleActions = step.Actions.Count > 1;

            var deploymentTargetForAction = def.GetMachineSelection(step, action) != MachineSelection.None ? deploymentTarget : null;
            // Example: two actions with selection None and the override set gives the target. A
            // single action with selection None gives null, whatever the override flag says.
            if (deploymentTargetForAction == null && hasMultipleActions && def.OverrideMachineForChildActions)
            {
                deploymentTargetForAction = deploymentTarget;
            }

            return deploymentTargetForAction;
        }
    }
}
