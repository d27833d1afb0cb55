/*
 * Supplies the deployment target an action runs against. It runs the base class's selection rule
 * inside a unit of work that provides the deployment action registry. The result may be null, and
 * IsTargetUsed treats null as the target not being used.
 */
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Planning;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Orchestration;
using Octopus.Core.Persistence;
using CalvaDor.ExecutionsV2.Model.Cancellation;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.PlannedStepControllers
{
    public class DeploymentTargetForAction : DeploymentTargetForActionBase
    {
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        public DeploymentTargetForAction(IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }

        protected override async Task<ExecutionsDeploymentTarget> GetDeploymentTargetForAction(PlannedStep step,
            ExecutionsDeploymentTarget inTargetContext,
            PlannedAction action,
            IExecutionCancellation executionCancellation)
        {
            // The registry is only reached through the unit of work, which gets the execution's
            // cancellation token and this method's name as its operation label.
            return await unitOfWorkExecutor.Execute<IDeploymentActionRegistry, ExecutionsDeploymentTarget>((definitions, _) =>
            {
                var deploymentTargetForAction = GetMachineOverrideForChildSteps(step,
                    inTargetContext,
                    action,
                    definitions);

                // The selection rule is synchronous, so its result is wrapped in a completed task
                // to fit the delegate's Task return type.
                return Task.FromResult(deploymentTargetForAction);
            }, executionCancellation.OperationCancellationToken, nameof(GetDeploymentTargetForAction));
        }
    }
}
