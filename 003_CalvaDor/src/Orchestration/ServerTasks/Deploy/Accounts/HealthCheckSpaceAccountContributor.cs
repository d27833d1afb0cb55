/*
 * Adds account variables to the variable collection used for a deployment target's health check,
 * along with an OIDC token when the account needs one. Contribute branches on the target's
 * endpoint. For a step package endpoint, the step package input processor finds the account ids
 * and calls back to fetch each one. For an endpoint that carries an account id, that account is
 * fetched directly. Both paths pass the fetched account to
 * ContributeOpenIdConnectDeploymentTargetVariable, which does nothing for non-OIDC accounts. Each
 * path then registers the collection's sensitive values with the task log so they are masked.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core;
using Octopus.Core.Authentication;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Persistence;
using Octopus.Core.StepPackages;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Accounts
{
    public class HealthCheckSpaceAccountContributor : BaseSpaceAccountContributor, IHealthCheckAccountContributor
    {
        public HealthCheckSpaceAccountContributor(
            IUnitOfWorkExecutor unitOfWorkExecutor,
            IStepPackageInputProcessor stepPackageInputProcessor,
            IOidcTokenGenerator oidcTokenGenerator)
            : base(unitOfWorkExecutor, stepPackageInputProcessor, oidcTokenGenerator)
        {
        }

        public async Task Contribute(DeploymentTarget deploymentTarget, VariableCollection collection, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            // A null target fails both pattern checks through the null-conditional, so nothing is
            // contributed. The step package check comes first, so a step package endpoint never
            // reaches the account-endpoint branch, even if it also implements
            // IEndpointWithAccount.
            if (deploymentTarget?.Endpoint is StepPackageEndpoint stepPackageEndpoint)
            {
                // Each value the processor produces is written straight into the collection,
                // replacing any declaration with the same key and keeping its sensitivity flag.
                await ContributeAccountForHealthCheck(deploymentTarget,
                    stepPackageEndpoint.StepPackageVersion,
                    collection,
                    taskLog,
                    (key, value, isSensitive) => collection.AddOrReplace(new VariableDeclaration(key, new PropertyValue(value, isSensitive), null)),
                    cancellationToken);
            }
            else if (deploymentTarget?.Endpoint is IEndpointWithAccount endpointWithAccount && HasAccountId(endpointWithAccount))
            {
                // HasAccountId has already ruled out a null or empty id, so the lookup always gets
                // a real value.
                var spaceAccount = await Get(endpointWithAccount.AccountId, taskLog, cancellationToken);
                await ContributeOpenIdConnectDeploymentTargetVariable(collection,
                    spaceAccount,
                    deploymentTarget,
                    taskLog,
                    cancellationToken);
                // Masking is registered after the OIDC step, so any sensitive variable that step
                // added to the collection is masked as well.
                taskLog.WithSensitiveValues(collection.GetSensitiveValues());
            }
        }

        async Task ContributeAccountForHealthCheck(DeploymentTarget deploymentTarget,
                                                   string version,
                                                   VariableCollection variables,
                                                   ITaskLog taskLog,
                                                   Action<string, string, bool> setVariable,
                                                   CancellationToken cancellationToken)
        {
            Core.Model.Accounts.Spaces.SpaceAccount account = null;
            // The processor reads its inputs from a dictionary built from the variables. For each
            // account id it finds, it awaits the callback and uses the account details that the
            // callback returns.
            await StepPackageInputProcessor.ProcessDeploymentTargetAccountsInInputs(deploymentTarget.Endpoint.DeploymentTargetType.Id,
                version,
                variables.ToDictionary().Immutable(),
                async accountId =>
                {
                    var spaceAccount = await Get(accountId, taskLog, cancellationToken);
                    account = spaceAccount;

                    await ContributeOpenIdConnectDeploymentTargetVariable(variables,
                        account,
                        deploymentTarget,
                        taskLog,
                        cancellationToken);

                    // The details are returned after the OIDC step, so an OIDC account's details
                    // already carry the newly generated Jwt when the processor uses them.
                    return spaceAccount.Details;
                },
                setVariable,
                cancellationToken);

            taskLog.WithSensitiveValues(variables.GetSensitiveValues());
        }

        async Task ContributeOpenIdConnectDeploymentTargetVariable(VariableCollection variables,
                                                             Core.Model.Accounts.Spaces.SpaceAccount account,
                                                             DeploymentTarget deploymentTarget,
                                                             ITaskLog taskLog,
                                                             CancellationToken cancellationToken)
        {
            // Non-OIDC accounts return here, before any unit of work is opened or any store is
            // read.
            if(!IsOidcAccount(account))
                return;

            // The executor runs the lambda in a unit of work and supplies the read-only space
            // store and its context.
            await Executor.Execute<IReadOnlyDocumentStore<Space, string>>(async (spaceStore, ctx) =>
            {
                // The account's space is loaded so it can become part of the token context
                // together with the account and the target.
                var space = await spaceStore.GetAsync(account.SpaceId.Value, ctx);
                var context = new HealthCheckOpenIdConnectContext(space, account, deploymentTarget);
                var token = OidcTokenGenerator.GenerateOidcToken(context);

                // A failed generation does not stop the health check. It only logs a warning, and
                // neither the Jwt nor the id token variable is set.
                if (token.IsSuccess)
                {
                    if (account.Details is IOpenIdConnectAccountDetails openIdAccount)
                    {
                        // The token is written onto the account details object itself, so the
                        // caller sees it on the same object it passes on.
                        openIdAccount.Jwt = token.Value.Token;
                    }
                    OpenIdTokenLogger.OpenIdConnectTokenLogger(taskLog, token.Value.Token);
                    AddIdTokenVariable(variables, token.Value.Token);
                }
                else
                {
                    taskLog.Warn($"Unable to generate OIDC token for account {account.Name}, token generation failed with {token.ErrorString}");
                }
            },
            cancellationToken);
        }

        /// <summary>
        /// A null account id and an empty one are both treated as having no account.
        /// </summary>
        bool HasAccountId(IEndpointWithAccount accountEndpoint)
        {
            return !accountEndpoint.AccountId.IsNullOrEmpty();
        }
    }
}
