/*
 * Adds accounts, private Git credentials and OIDC token requests to an action's target manifest
 * for the resilient pipeline, and returns the token requests still outstanding. The non-returning
 * Contribute always throws. ContributeAndGetOutstandingOidcTokenRequests first adds account
 * variables to the manifest, then resolves and sets Git credentials when the command asks for
 * them. Last, it gathers OIDC requests for the direct accounts, if still needed, and for account
 * variables in the manifest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.Model.Accounts;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using CalvaDor.Orchestration.ServerTasks.Deploy.Accounts;
using CalvaDor.Orchestration.ServerTasks.Deploy.Machines;

namespace CalvaDor.ExecutionsV2.Model.Accounts;

public class ResilientExecutionsAccountContributor : IExecutionsAccountContributor
{
    readonly IAccountsReadModel accountsReadModel;
    readonly IOidcTokenContributor oidcTokenContributor;
    readonly IResolvedGitCredentialsReadModel resolvedGitCredentialsReadModel;

    public ResilientExecutionsAccountContributor(
        IAccountsReadModel accountsReadModel,
        IOidcTokenContributor oidcTokenContributor,
        IResolvedGitCredentialsReadModel resolvedGitCredentialsReadModel)
    {
        this.accountsReadModel = accountsReadModel;
        this.oidcTokenContributor = oidcTokenContributor;
        this.resolvedGitCredentialsReadModel = resolvedGitCredentialsReadModel;
    }

    /// <summary>
    /// Ideally this class would be smarter and this method would be optional.
    /// But right now we can't have the HandleAction return an outstanding OidcTokenRequest.
    /// </summary>
    /// <exception cref="NotSupportedException"></exception>
    public async Task Contribute(ExecutionsDeploymentTarget deploymentTarget, DeploymentEnvironmentId deploymentEnvironmentId, IActionHandler handler, TargetManifest targetManifest, ActionCommand command,
        IActionAndTargetScopedVariables variablesSnapshot, ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        // Keeps the method async, so the exception is carried by the returned task rather than
        // thrown during the call.
        await Task.CompletedTask;
        throw new NotSupportedException("Should never happen. Non-resilient contribution is not supported in the resilient pipeline. Should be using ContributeAndGetOutstandingOidcTokenRequests instead.");
    }

    public async Task<IReadOnlyList<OidcTokenRequest>> ContributeAndGetOutstandingOidcTokenRequests(
        ExecutionsDeploymentTarget deploymentTarget,
        DeploymentEnvironmentId environmentId,
        IActionHandler handler,
        TargetManifest targetManifest,
        ActionCommand command,
        IActionAndTargetScopedVariables variablesSnapshot,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {

        // The target may be null, in which case no endpoint is passed on.
        var addResult = await AddAccountVariablesToManifest.Add(accountsReadModel, deploymentTarget?.Endpoint, handler, targetManifest, command, variablesSnapshot, taskLog, cancellationToken);

        if (command.CustomProperties is IActionCustomPropertiesWithUnresolvedGitCredentials privateGitCommand)
        {
            // Duplicate URIs are removed so each is resolved only once.
            var uris = privateGitCommand.GetGitCredentialsToResolve().Distinct().ToArray();
            var gitCredentials = await resolvedGitCredentialsReadModel.ResolveGitCredentials(uris, cancellationToken);

            foreach (var gitCredential in gitCredentials)
            {
                // Logs only names and URLs, never the password.
                taskLog.VerboseFormat("Credential '{0}' will be used to access '{1}'", gitCredential.Name, gitCredential.Url);
            }

            // Only resolved credentials are set. How URIs that resolve to nothing are handled
            // depends on the read model and the command.
            privateGitCommand.SetCredentials(gitCredentials.Select(c => (c.Url, c.Username, c.Password)).ToArray());
        }

        // One context is shared by both kinds of request, so all tokens are scoped to the same
        // deployment.
        var executionContext = ExecutionOidcContext.Create(command.Deployment);
        var outstandingRequests = new List<OidcTokenRequest>();
        // Direct-account requests are added only when adding accounts reported that a token is
        // still missing.
        if (addResult.OidcTokenStillRequired)
        {
            var directActionOidcRequest = oidcTokenContributor.GetOidcTokenRequestForAccounts(addResult.Accounts, executionContext);
            if (directActionOidcRequest is not null)
            {
                outstandingRequests.Add(directActionOidcRequest);
            }
        }

        var accountVariableRequests = await oidcTokenContributor.GetOidcTokenRequestsForAccountVariables(targetManifest.VariableCollection, executionContext, accountsReadModel, taskLog, cancellationToken);
        outstandingRequests.AddRange(accountVariableRequests);
        // The direct request, if any, comes first, followed by the variable requests. An empty
        // list means nothing is outstanding.
        return outstandingRequests;
    }
}
