/*
 * Plugs the ephemeral environment provisioning check into the task precondition interface,
 * delegating both whether it applies and the check itself to the deployment management service.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.ServerTasks;
using Octopus.Core.Tasks;

namespace Octopus.Core.Features.EphemeralEnvironments;

public class EphemeralEnvironmentPrecondition : ITaskPrecondition
{
    private readonly EphemeralEnvironmentDeploymentManagementService deploymentManagementService;

    /// <summary>
    /// Passed into every converted result so the task system can tell which precondition produced
    /// it.
    /// </summary>
    public string PreconditionName => "Provision Ephemeral Environment";

    public EphemeralEnvironmentPrecondition(EphemeralEnvironmentDeploymentManagementService deploymentManagementService)
    {
        this.deploymentManagementService = deploymentManagementService;
    }

    /// <summary>
    /// Only deployments into ephemeral environments get this precondition.
    /// </summary>
    public async Task<bool> AppliesTo(ServerTask task, CancellationToken cancellationToken)
    {
        return await deploymentManagementService.TaskIsEphemeralEnvironmentDeployment(task, cancellationToken);
    }

    /// <summary>
    /// Maps the service's state and reason to a precondition result.
    /// </summary>
    public async Task<TaskPreconditionCheckResult> Check(ServerTask task, CancellationToken cancellationToken)
    {
        var deploymentManagementServiceResult = await deploymentManagementService.CheckDeploymentState(task, cancellationToken);
        return deploymentManagementServiceResult.ToTaskPreconditionCheckResult(PreconditionName);
    }
}
