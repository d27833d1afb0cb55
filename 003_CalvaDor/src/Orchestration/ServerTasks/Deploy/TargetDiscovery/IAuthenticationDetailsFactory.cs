/*
 * Asynchronously tries to build target discovery authentication details for an environment and its
 * parent environment, returning an IResult that callers check instead of assuming the details
 * exist.
 */
using System.Threading;
using System.Threading.Tasks;
using Octopus.Data;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.Orchestration.ServerTasks.Deploy.Accounts;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.TargetDiscovery
{
    internal interface IAuthenticationDetailsFactory
    {
        /// <summary>
        /// The account retriever is passed with each call rather than held by the factory.
        /// </summary>
        Task<IResult<ITargetDiscoveryAuthenticationDetails>> TryGetAuthenticationContext(
            DeploymentEnvironmentId environmentId,
            DeploymentEnvironmentId parentEnvironmentId,
            IActionAndTargetScopedVariables variables,
            IValidatingSpaceAccountRetriever validatingSpaceAccountRetriever,
            ITaskLog taskLog,
            CancellationToken cancellationToken);
    }
}
