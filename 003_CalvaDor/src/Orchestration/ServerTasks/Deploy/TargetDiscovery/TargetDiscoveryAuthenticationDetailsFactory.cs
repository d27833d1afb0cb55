/*
 * Builds the credentials that target discovery uses to reach a cloud provider, for a deployment
 * target type that lists the account types it supports. TryCreate walks those account types in
 * order and looks each one up in a freshly built map of per-provider factories. It returns the
 * first result that is not a failure, and collects errors from unmapped types and failed lookups
 * to return only when no type succeeds. The AWS and Azure factories read their settings from
 * action and target scoped variables and resolve the account through the scope-validating
 * retriever. For OpenID Connect accounts they first generate a token inside a unit of work and
 * write it onto the account details, then build the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Authentication;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Persistence;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.Orchestration.ServerTasks.Deploy.Accounts;
using Octopus.Shared;
using AwsAccountTypes = CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts.AccountTypes;
using AzureAccountTypes = CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts.AccountTypes;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.TargetDiscovery
{
    /// <summary>
    /// Holds no per-call state beyond its injected services, so each TryCreate call works from its
    /// own factory map and error list.
    /// </summary>
    public class TargetDiscoveryAuthenticationDetailsFactory : ITargetDiscoveryAuthenticationDetailsFactory
    {
        /// <summary>
        /// Not used by this class itself; it is handed to whichever per-type factory is tried,
        /// which resolves and scope-checks the account.
        /// </summary>
        private readonly IValidatingSpaceAccountRetriever validatingSpaceAccountRetriever;
        private readonly IOidcTokenGenerator oidcTokenGenerator;
        private readonly IUnitOfWorkExecutor unitOfWorkExecutor;

        public TargetDiscoveryAuthenticationDetailsFactory(IValidatingSpaceAccountRetriever validatingSpaceAccountRetriever, IOidcTokenGenerator oidcTokenGenerator, IUnitOfWorkExecutor unitOfWorkExecutor)
        {
            this.validatingSpaceAccountRetriever = validatingSpaceAccountRetriever;
            this.oidcTokenGenerator = oidcTokenGenerator;
            this.unitOfWorkExecutor = unitOfWorkExecutor;
        }

        /// <summary>
        /// A new dictionary and new factory instances are built on every call. Only the AWS and
        /// Azure service principal account types have an entry, so any other supported type ends up
        /// as an error. Both aliases name the same AccountTypes class.
        /// </summary>
        Dictionary<AccountType, IAuthenticationDetailsFactory> AccountDetailsFactories() =>
            new()
            {
                [AzureAccountTypes.AzureServicePrincipalAccountType] = new AzureAuthenticationDetailsFactory(oidcTokenGenerator, unitOfWorkExecutor),
                [AwsAccountTypes.AmazonWebServicesAccountType] = new AwsAuthenticationDetailsFactory(oidcTokenGenerator, unitOfWorkExecutor)
            };

        public IResult<ITargetDiscoveryAuthenticationDetails> TryCreate(DeploymentEnvironmentId environmentId, DeploymentEnvironmentId parentEnvironmentId, IDeploymentTargetTypeProvider deploymentTargetTypeProvider, IActionAndTargetScopedVariables variables, ITaskLog taskLog)
        {
            // With no supported account types, discovery does not apply, and the failure carries
            // an empty error list. TargetDiscoveryStepFactory logs nothing for an empty list, so
            // the step is skipped silently.
            if (!deploymentTargetTypeProvider.SupportedAccountTypes.Any())
                return Result<ITargetDiscoveryAuthenticationDetails>.Failed(Array.Empty<string>());

            var errors = new List<string>();
            var accountFactories = AccountDetailsFactories();
            foreach (var accountType in deploymentTargetTypeProvider.SupportedAccountTypes)
            {
                // For supported types [X, AWS] where X has no factory, an error is recorded for X
                // and AWS is still tried. If AWS then succeeds, X's error is dropped.
                if (!accountFactories.TryGetValue(accountType, out var authenticationDetailsFactory))
                {
                    errors.Add($"Account type of '{accountType}' does not support target discovery");
                    continue;
                }

                // TryCreate is synchronous, so the async factory call is blocked on here and
                // cannot be cancelled.
                var getContext = authenticationDetailsFactory.TryGetAuthenticationContext(environmentId, parentEnvironmentId, variables, validatingSpaceAccountRetriever, taskLog, CancellationToken.None).GetAwaiter().GetResult();
                // A failing type does not end the loop; its errors are kept in case no later type
                // succeeds.
                if (getContext is IFailureResult failureResult)
                {
                    errors.AddRange(failureResult.Errors);
                    continue;
                }

                // The first successful type wins, and any remaining types are never asked.
                return getContext;
            }

            // Errors from every type tried are returned together, in the order the types were
            // listed.
            if (errors.Any())
                return Result<ITargetDiscoveryAuthenticationDetails>.Failed(errors);

            // Reached only when types were tried but every failure came back with no error text.
            return Result<ITargetDiscoveryAuthenticationDetails>.Failed($"Target discovery authentication not configured for deployment target '{deploymentTargetTypeProvider.DeploymentTargetType.DisplayName}'");
        }

        /// <summary>
        /// Always needs at least one region; the account and the assumed role are each optional and
        /// are added to the builder only when their variables are set.
        /// </summary>
        internal class AwsAuthenticationDetailsFactory : IAuthenticationDetailsFactory
        {
            private readonly IOidcTokenGenerator oidcTokenGenerator;
            private readonly IUnitOfWorkExecutor unitOfWorkExecutor;

            internal AwsAuthenticationDetailsFactory(IOidcTokenGenerator oidcTokenGenerator, IUnitOfWorkExecutor unitOfWorkExecutor)
            {
                this.oidcTokenGenerator = oidcTokenGenerator;
                this.unitOfWorkExecutor = unitOfWorkExecutor;
            }

            public async Task<IResult<ITargetDiscoveryAuthenticationDetails>> TryGetAuthenticationContext(DeploymentEnvironmentId environmentId, DeploymentEnvironmentId parentEnvironmentId, IActionAndTargetScopedVariables variables, IValidatingSpaceAccountRetriever validatingSpaceAccountRetriever, ITaskLog taskLog, CancellationToken cancellationToken)
            {
                // The set removes repeated regions before they reach the builder.
                var regions = new HashSet<string>(variables.GetStrings("Octopus.Aws.Regions", new[] { ',' }));
                // A missing or empty region list fails before any account lookup or token work
                // happens.
                if (!regions.Any())
                    return Result<ITargetDiscoveryAuthenticationDetails>.Failed("AWS region(s) for discovery not configured. Please configure one or more comma-separated regions in variable 'Octopus.Aws.Regions'.");

                var authenticationDetailsBuilder = AwsAuthenticationContextBuilder.Default.WithRegions(regions);

                // When this variable is absent, no account credentials are added and the context
                // is built from regions and any assumed role alone.
                var accountId = variables.Get("Octopus.Aws.Account");
                if (accountId is not null)
                {
                    SpaceAccount? account = null;
                    // A ControlledFailureException from scope validation is swallowed, so it
                    // produces the same "not a valid account" failure as an account that cannot be
                    // found.
                    try
                    {
                        account = await validatingSpaceAccountRetriever.GetByIdOrNameAndValidateScope(accountId, environmentId, parentEnvironmentId, variables, taskLog, cancellationToken);
                    }
                    catch (ControlledFailureException)
                    {
                    }

                    if (account?.Details is null)
                        return Result<ITargetDiscoveryAuthenticationDetails>.Failed($"AWS account for discovery '{accountId}' is not a valid account. Please ensure that the account configured in variable '{"Octopus.Aws.Account"}' is a valid account and is permissioned for the environment being deployed to.");

                    // For OpenID Connect accounts, the account's space is loaded in a unit of work
                    // and a token is generated. If generation does not succeed, Jwt is left as it
                    // was and the method carries on.
                    if (account.Details is IOpenIdConnectAccountDetails accountDetails)
                    {
                        await unitOfWorkExecutor.Execute<IReadOnlyDocumentStore<Space, string>>(async (spaceStore, ctx) =>
                        {
                            var openIdConnectContext = new HealthCheckOpenIdConnectContext(await spaceStore.GetAsync(account.SpaceId.Value, ctx), account, null);
                            var tokenResult = oidcTokenGenerator.GenerateOidcToken(openIdConnectContext);
                            if (tokenResult.IsSuccess)
                                accountDetails.Jwt = tokenResult.Value.Token;
                        }, cancellationToken);
                    }

                    // Runs after any token has been written, so the details handed to the builder
                    // carry the Jwt.
                    authenticationDetailsBuilder.WithAccountCredentials(accountId, account.Details);
                }

                // The assumed role does not depend on the account. Session name, duration and
                // external id are read only when an ARN is set, and each may be null.
                var assumedRoleArn = variables.Get("Octopus.Aws.AssumedRole.Arn");
                if (assumedRoleArn is not null)
                {
                    var assumedRoleSessionName = variables.Get("Octopus.Aws.AssumedRole.SessionName");
                    var assumedRoleSessionDuration = variables.GetInt32("Octopus.Aws.AssumedRole.SessionDuration");
                    var assumedRoleExternalId = variables.Get("Octopus.Aws.AssumedRole.ExternalId");
                    authenticationDetailsBuilder.WithAssumedRole(assumedRoleArn, assumedRoleSessionName, assumedRoleSessionDuration, assumedRoleExternalId);
                }

                return Result<ITargetDiscoveryAuthenticationDetails>.Success(authenticationDetailsBuilder.Build());
            }
        }

        /// <summary>
        /// Unlike AWS, it requires an account, and it returns an account scope directly instead of
        /// using a builder.
        /// </summary>
        internal class AzureAuthenticationDetailsFactory : IAuthenticationDetailsFactory
        {
            private readonly IOidcTokenGenerator oidcTokenGenerator;
            private readonly IUnitOfWorkExecutor unitOfWorkExecutor;

            internal AzureAuthenticationDetailsFactory(IOidcTokenGenerator oidcTokenGenerator, IUnitOfWorkExecutor unitOfWorkExecutor)
            {
                this.oidcTokenGenerator = oidcTokenGenerator;
                this.unitOfWorkExecutor = unitOfWorkExecutor;
            }

            public async Task<IResult<ITargetDiscoveryAuthenticationDetails>> TryGetAuthenticationContext(DeploymentEnvironmentId environmentId, DeploymentEnvironmentId parentEnvironmentId, IActionAndTargetScopedVariables variables, IValidatingSpaceAccountRetriever validatingSpaceAccountRetriever, ITaskLog taskLog, CancellationToken cancellationToken)
            {
                var accountId = variables.Get("Octopus.Azure.Account");

                // Both a missing and an empty account value fail before any lookup.
                if (string.IsNullOrEmpty(accountId))
                    return Result<ITargetDiscoveryAuthenticationDetails>.Failed("Azure account for discovery not configured. Please configure an Azure account in variable 'Octopus.Azure.Account'.");

                // A ControlledFailureException from scope validation is swallowed here too, so it
                // yields the ordinary invalid-account failure below.
                SpaceAccount? account = null;
                try
                {
                    account = await validatingSpaceAccountRetriever.GetByIdOrNameAndValidateScope(accountId, environmentId, parentEnvironmentId, variables, taskLog, cancellationToken);
                }
                catch (ControlledFailureException)
                {
                }

                if (account?.Details is null)
                    return Result<ITargetDiscoveryAuthenticationDetails>.Failed($"Azure account for discovery '{accountId}' is not a valid account. Please ensure that the account configured in variable '{"Octopus.Azure.Account"}' is a valid account and is permissioned for the environment being deployed to.");

                // This is the same token step as in the AWS factory: the Jwt is set only on a
                // successful generation, and a failure still continues to the success result.
                if (account.Details is IOpenIdConnectAccountDetails accountDetails)
                {
                    await unitOfWorkExecutor.Execute<IReadOnlyDocumentStore<Space, string>>(async (spaceStore, ctx) =>
                    {
                        var openIdConnectContext = new HealthCheckOpenIdConnectContext(await spaceStore.GetAsync(account.SpaceId.Value, ctx), account, null);
                        var tokenResult = oidcTokenGenerator.GenerateOidcToken(openIdConnectContext);
                        if (tokenResult.IsSuccess)
                            accountDetails.Jwt = tokenResult.Value.Token;
                    }, cancellationToken);
                }
                
                // The last argument is "AzureOidc" only for the Azure OIDC account type. Every
                // other account type, including service principal, gets "ServicePrincipal".
                return Result<ITargetDiscoveryAuthenticationDetails>.Success(new AccountAuthenticationScope<object>("Azure", accountId, account.Details, account.Details.AccountType == AzureAccountTypes.AzureOidcAccountType ? "AzureOidc" : "ServicePrincipal"));
            }
        }
    }
}
