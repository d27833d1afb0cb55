/*
 * Adds account-derived variables, including OIDC tokens, to a variable collection when a
 * deployment target is health checked. Step package endpoints pass through the step package input
 * processor, which expands account inputs for the target type and the endpoint's version. Other
 * endpoints that carry an account id only get an OIDC token variable. Accounts are loaded with the
 * base class's Get, with no environment scope check. The token context is built from the space,
 * the account and the target alone.
 */
using Octopus.Core.Model.Accounts;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using Octopus.Core.Authentication;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Model.Machines;
using Octopus.Core.Model.Machines.DeploymentTargets;
using Octopus.Core.Model.Machines.Endpoints;
using Octopus.Core.Persistence;
using Octopus.Core.StepPackages;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Accounts
{
    public class HealthCheckAccountContributor : BaseAccountContributor, IHealthCheckAccountContributor
    {
        public HealthCheckAccountContributor(
            IUnitOfWorkExecutor unitOfWorkExecutor,
            IStepPackageInputProcessor stepPackageInputProcessor,
            IOidcTokenGenerator oidcTokenGenerator) : base(unitOfWorkExecutor, stepPackageInputProcessor, oidcTokenGenerator)
        {
        }

        /// <summary>
        /// The else-if means the account-endpoint branch runs only for endpoints that are not
        /// StepPackageEndpoint. A null target or endpoint matches neither branch, and nothing is
        /// added.
        /// </summary>
        public async Task Contribute(DeploymentTarget deploymentTarget, VariableCollection collection, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            if (deploymentTarget?.Endpoint is StepPackageEndpoint endpoint)
            {
                // Here the version comes from the endpoint itself, unlike the execution path,
                // which reads it from a variable.
                await ContributeAccountForHealthCheck(deploymentTarget, endpoint.StepPackageVersion, collection, taskLog, new System.Action<string, string, bool>((key, value, isSensitive) =>
                    {
                        collection.AddOrReplace(new VariableDeclaration(key, new PropertyValue(value, isSensitive)));
                    }),
                    cancellationToken);
            }
            else if (deploymentTarget?.Endpoint is IEndpointWithAccount accountEndpoint)
            {
                // This is not strictly required, but OIDC token generation can accept either an account or a deployment target (environment, etc.),
                // so this is to ensure that return account stuff gets populated.
                if (HasAccountId(accountEndpoint))
                {
                    var account = await Get(accountEndpoint.AccountId, taskLog, cancellationToken);
                    await ContributeOpenIdConnectDeploymentTargetVariable(collection, account, deploymentTarget, taskLog, cancellationToken);
                    // This is a historic oddity, since the sensitives are already registered there would be no reason to do it again, but the old behavior would register the
                    // Sensitive values again in the PreExecutionCodeProcessor
                    taskLog.WithSensitiveValues(collection.GetSensitiveValues());
                }
            }
        }

        /// <summary>
        /// The processor reads inputs from a dictionary form of the collection, while writes go
        /// back into the collection through setVariable. Each account it meets is loaded, given a
        /// token variable, and its details are returned for expansion.
        /// </summary>
        private async Task ContributeAccountForHealthCheck(DeploymentTarget deploymentTarget,
            string version,
            VariableCollection variables,
            ITaskLog taskLog,
            System.Action<string, string, bool> setVariable,
            CancellationToken cancellationToken)
        {
            Account account = null;
            await StepPackageInputProcessor.ProcessDeploymentTargetAccountsInInputs(
                deploymentTarget.Endpoint.DeploymentTargetType.Id,
                version,
                variables.ToDictionary().Immutable(),
                async (accountId) =>
                {
                    // Health checks load the account without validating it against any environment
                    // scope.
                    account = await Get(accountId, taskLog, cancellationToken);
                    await ContributeOpenIdConnectDeploymentTargetVariable(variables, account, deploymentTarget, taskLog, cancellationToken);
                    return account.Details;
                }, setVariable, cancellationToken);
            // This is a historic oddity, since the sensitives are already registered there would be no reason to do it again, but the old behavior would register the
            // Sensitive values again in the PreExecutionCodeProcessor
            taskLog.WithSensitiveValues(variables.GetSensitiveValues());
        }

        /// <summary>
        /// Does nothing for non-OIDC accounts. Otherwise, inside a unit of work that loads only the
        /// target's space, it generates a token and stores it on the account details, logs it, and
        /// adds the token variable. On failure it only warns and adds no variable.
        /// </summary>
        private async Task ContributeOpenIdConnectDeploymentTargetVariable(VariableCollection variables, Account account, DeploymentTarget deploymentTarget, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            if (!IsOidcAccount(account))
            {
                return;
            }

            await Executor.Execute<IReadOnlyDocumentStore<Core.Model.Spaces.Space, string>>(async (spaceStore, ctx) =>
            {
                var context = new HealthCheckOpenIdConnectContext(await spaceStore.GetAsync(deploymentTarget.SpaceId.Value, ctx), account, deploymentTarget);
                var idTokenGenerationResult = OidcTokenGenerator.GenerateOidcToken(context);
                if (idTokenGenerationResult.IsSuccess)
                {
                    if (account.Details is IOpenIdConnectAccountDetails oidcAccount)
                    {
                        oidcAccount.Jwt = idTokenGenerationResult.Value.Token;
                    }
                    OpenIdTokenLogger.OpenIdConnectTokenLogger(taskLog,
                        idTokenGenerationResult.Value.Token);
                    AddIdTokenVariable(variables, idTokenGenerationResult.Value.Token);
                    return;
                }

                taskLog.Warn(
                    $"Unable to generate OIDC token for account {account.Name}, token generation failed with ${idTokenGenerationResult.ErrorString}");
            }, cancellationToken, nameof(ContributeOpenIdConnectDeploymentTargetVariable));
        }

        /// <summary>
        /// A null or empty account id skips the OIDC step for plain account endpoints.
        /// </summary>
        private bool HasAccountId(IEndpointWithAccount accountEndpoint)
        {
            return !accountEndpoint.AccountId.IsNullOrEmpty();
        }
    }
}
