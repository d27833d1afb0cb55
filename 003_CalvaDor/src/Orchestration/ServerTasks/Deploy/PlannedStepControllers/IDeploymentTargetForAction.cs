using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Planning;
using CalvaDor.ExecutionsV2.Model.Cancellation;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers
{
    /// <summary>
    /// Given a PlannedAction and PlannedStep returns true if the DeploymentTarget should run the PlannedAction
    /// The actual logic of the result depends on TargetsToUse and TargetRoles within the PlannedStep
    /// When PlannedAction has one set of Target Roles and the step has multiple, then the method will determine
    /// what targets are relevant for that action based on the selection method and the role
    /// </summary>
    public interface IDeploymentTargetForAction
    {
        /// <summary>
        /// Given a PlannedAction and PlannedStep returns true if the DeploymentTarget should run the PlannedAction
        /// The actual logic of the result depends on TargetsToUse and TargetRoles within the PlannedStep
        /// When PlannedAction has one set of Target Roles and the step has multiple, then the method will determine
        /// what targets are relevant for that action based on the selection method and the role
        /// </summary>
        Task<bool> IsTargetUsed(PlannedStep plannedStep, ExecutionsDeploymentTarget deploymentTarget, PlannedAction plannedAction, IExecutionCancellation executionCancellation);
    }
}
