/*
 * Declares two ways to add account data when an action runs against a deployment target. One
 * returns nothing. The other also returns the OIDC token requests that are still outstanding. Both
 * take the same eight arguments, so a caller can move from one to the other without gathering more
 * inputs.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Accounts
{
    public interface IExecutionsAccountContributor
    {
        Task Contribute(ExecutionsDeploymentTarget deploymentTarget, DeploymentEnvironmentId environmentId, IActionHandler handler, Orchestration.ServerTasks.TargetManifest targetManifest, ActionCommand command, IActionAndTargetScopedVariables variablesSnapshot, ITaskLog taskLog, CancellationToken cancellationToken);

        /// <summary>
        /// The list has the same element type that IOidcTokenRequester.GetOidcTokenRequestResults
        /// accepts, so these requests can be passed straight to it.
        /// </summary>
        Task<IReadOnlyList<OidcTokenRequest>> ContributeAndGetOutstandingOidcTokenRequests(
            ExecutionsDeploymentTarget deploymentTarget,
            DeploymentEnvironmentId environmentId,
            IActionHandler handler,
            Orchestration.ServerTasks.TargetManifest targetManifest,
            ActionCommand command,
            IActionAndTargetScopedVariables variablesSnapshot,
            ITaskLog taskLog,
            CancellationToken cancellationToken);
    }
}
