/*
 * Resolves the deployment target for an action without any asynchronous lookup. It delegates to
 * the base helper that computes a machine override for child steps from the step, the incoming
 * target context, the action and the injected action registry.
 */
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.ExecutionsV2.Model.Cancellation;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers;

namespace CalvaDor.ExecutionsV2.Model;

internal class ResilientDeploymentTargetForAction(IDeploymentActionRegistry deploymentActionRegistry) : DeploymentTargetForActionBase
{
    protected override async Task<ExecutionsDeploymentTarget?> GetDeploymentTargetForAction(PlannedStep step, ExecutionsDeploymentTarget? inTargetContext, PlannedAction action, IExecutionCancellation executionCancellation)
    {
        await Task.CompletedTask;
        return GetMachineOverrideForChildSteps(step, inTargetContext, action, deploymentActionRegistry);
    }
}
