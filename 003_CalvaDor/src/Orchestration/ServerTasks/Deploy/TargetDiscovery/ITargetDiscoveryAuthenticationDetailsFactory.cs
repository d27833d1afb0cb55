/*
 * Synchronously tries to create discovery authentication details for one deployment target type,
 * environment and parent environment, returning an IResult that the caller checks.
 */
using Octopus.Data;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.TargetDiscovery
{
    public interface ITargetDiscoveryAuthenticationDetailsFactory
    {
        /// <summary>
        /// Unlike the async authentication context factory, this method takes the target type
        /// directly and no account retriever.
        /// </summary>
        IResult<ITargetDiscoveryAuthenticationDetails> TryCreate(
            DeploymentEnvironmentId environmentId,
            DeploymentEnvironmentId parentEnvironmentId,
            IDeploymentTargetTypeProvider deploymentTargetType,
            IActionAndTargetScopedVariables variables,
            ITaskLog taskLog);
    }
}
