/*
 * Answers questions about each machine asynchronously. It says whether a machine may be skipped
 * during health checks or deployments, and whether its agent or tooling may be updated, and it
 * supplies the account to use for an agent update.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Connectivity;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;

namespace CalvaDor.Orchestration.ServerTasks;

public interface IMachineService
{
    Task<bool> CanMachineBeSkippedDuringHealthCheck(Machine machine, CancellationToken cancellationToken);

    /// <summary>
    /// The two deployment-skip overloads take either a stored deployment target or an executions-V2
    /// target, each with the project's connectivity policy.
    /// </summary>
    Task<bool> CanMachineBeSkippedDuringDeployment(DeploymentTarget deploymentTarget, DeploymentConnectivityPolicy projectConnectivityPolicy, CancellationToken cancellationToken);
    Task<bool> CanMachineBeSkippedDuringDeployment(ExecutionsDeploymentTarget deploymentTarget, DeploymentConnectivityPolicy projectConnectivityPolicy, CancellationToken cancellationToken);

    Task<bool> CanCalamariBeUpdatedOnFirstHealthCheck(Machine machine, CancellationToken cancellationToken);
    Task<bool> CanCalamariBeUpdatedOnAnyHealthCheck(Machine machine, CancellationToken cancellationToken);
    Task<bool> CanTentacleBeUpdated(Machine machine, CancellationToken cancellationToken);
    Task<SpaceAccount?> GetTentacleUpdateAccount(Machine machine, CancellationToken cancellationToken);
    Task<bool> CanKubernetesAgentBeUpdated(Machine machine, CancellationToken cancellationToken);
}
