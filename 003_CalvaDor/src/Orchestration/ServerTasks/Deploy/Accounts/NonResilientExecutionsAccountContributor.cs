/*
 * Fills a target manifest's variable collection with the credentials and account data that one
 * action command needs, and requests OIDC tokens as it goes. Contribute runs in this order: it
 * resolves any git credentials named in the action's custom properties, adds regular account
 * variables, processes step package target inputs and step package step inputs, and finally fills
 * any empty OpenIdConnect.Jwt variables. Accounts found through step package inputs are fetched
 * through the validating retriever. When an OIDC context can be built for such an account, a token
 * is requested at once and written into the collection and onto the account details. All token
 * requests are completed inside Contribute, so nothing is ever left outstanding for a caller.
 * Sensitive values from each stage are registered with the task log for masking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.StepPackages;
using Octopus.CoreUtilities;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Model;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model.Accounts;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Endpoints;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Accounts
{
    public class NonResilientExecutionsAccountContributor : IExecutionsAccountContributor
    {
        /// <summary>
        /// Used only by the step package callbacks. It takes an id or a name together with the
        /// environment, the parent environment and the variables.
        /// </summary>
        readonly IValidatingSpaceAccountRetriever validatingSpaceAccountRetriever;
        readonly IOidcTokenContributor oidcTokenContributor;
        readonly IOidcTokenRequester oidcTokenRequester;
        readonly IResolvedGitCredentialsReadModel resolvedGitCredentialsReadModel;

        public NonResilientExecutionsAccountContributor(
            IValidatingSpaceAccountRetriever validatingSpaceAccountRetriever,
            IAccountsReadModel accountsReadModel,
            IStepPackageInputProcessor stepPackageInputProcessor,
            IOidcTokenContributor oidcTokenContributor,
            IOidcTokenRequester oidcTokenRequester,
            IResolvedGitCredentialsReadModel resolvedGitCredentialsReadModel)
        {
            this.validatingSpaceAccountRetriever = validatingSpaceAccountRetriever;
            this.oidcTokenContributor = oidcTokenContributor;
            this.oidcTokenRequester = oidcTokenRequester;
            this.resolvedGitCredentialsReadModel = resolvedGitCredentialsReadModel;
            AccountsReadModel = accountsReadModel;
            StepPackageInputProcessor = stepPackageInputProcessor;
        }
        /// <summary>
        /// Shared by the regular account stage and by the final scan for empty Jwt variables.
        /// </summary>
        IAccountsReadModel AccountsReadModel { get; }
        IStepPackageInputProcessor StepPackageInputProcessor { get; }

        public async Task Contribute(ExecutionsDeploymentTarget deploymentTarget,
                                     DeploymentEnvironmentId environmentId,
                                     IActionHandler handler,
                                     TargetManifest targetManifest,
                                     ActionCommand command,
                                     IActionAndTargetScopedVariables variablesSnapshot,
                                     ITaskLog taskLog,
                                     CancellationToken cancellationToken)
        {
            // Only custom properties that implement this interface carry git credential
            // references, and other commands skip this step entirely.
            if (command.CustomProperties is IActionCustomPropertiesWithUnresolvedGitCredentials actionCustomPropertiesWithUnresolvedGitCredentials)
            {
                // Distinct drops repeated references, so each credential is resolved only once.
                var unresolvedGitCredentials = actionCustomPropertiesWithUnresolvedGitCredentials.GetGitCredentialsToResolve().Distinct().ToArray();
                var gitCredentialReadModels = await resolvedGitCredentialsReadModel.ResolveGitCredentials(unresolvedGitCredentials, cancellationToken);

                foreach (var gitCredentialReadModel in gitCredentialReadModels)
                {
                    // Only the credential name and URL are logged. The username and password never
                    // reach the task log here.
                    taskLog.VerboseFormat("Credential '{0}' will be used to access '{1}'", gitCredentialReadModel.Name, gitCredentialReadModel.Url);
                }

                // The references are replaced with one (Url, Username, Password) tuple for each
                // resolved read model.
                actionCustomPropertiesWithUnresolvedGitCredentials.SetCredentials(gitCredentialReadModels.Select(c => (c.Url, c.Username, c.Password)).ToArray());
            }

            // This stage always runs. A null target passes a null endpoint on to
            // AddAccountVariablesToManifest.
            await ContributeRegularAccounts(deploymentTarget?.Endpoint, handler, targetManifest, command, variablesSnapshot, taskLog, cancellationToken);

            if (deploymentTarget?.Endpoint is ExecutionsStepPackageEndpoint endpoint)
            {
                // Get the StepPackage version
                var version = variablesSnapshot.GetRaw("Octopus.StepPackages.DeploymentTargetVersion");
                // The version comes from the variables snapshot. Each value the processor produces
                // goes into the manifest's collection as a replacing declaration.
                await ContributeAccountForStepPackageTarget(deploymentTarget,
                                                            version,
                                                            environmentId,
                                                            variablesSnapshot,
                                                            (key, value, isSensitive) => targetManifest.VariableCollection.AddOrReplace(new VariableDeclaration(key, new PropertyValue(value, isSensitive), null)),
                                                            targetManifest.VariableCollection,
                                                            command,
                                                            taskLog,
                                                            cancellationToken);

            }

            // This check does not depend on the endpoint check above, so one command can run both
            // the target pass and the step pass.
            if (command.Action.IsFromStepPackage)
            {
                await ContributeAccountForStepPackageStep(command.Action.ActionType,
                                                          command.Action.Version,
                                                          environmentId,
                                                          variablesSnapshot,
                                                          (key, value, isSensitive) => targetManifest.VariableCollection.AddOrReplace(new VariableDeclaration(key, new PropertyValue(value, isSensitive), null)),
                                                          taskLog,
                                                          targetManifest.VariableCollection,
                                                          command,
                                                          cancellationToken);
            }

            var context = ExecutionOidcContext.Create(command.Deployment);
            // This stage runs last on purpose. Jwt variables that earlier stages already filled
            // are non-empty, so the scan skips them and only unfilled placeholders get a token.
            var oidcTokenRequestResults = await ContributeOpenIdTokenForAccountVariables(targetManifest.VariableCollection,
                                                                                         (key, value, isSensitive) => targetManifest.VariableCollection.AddOrReplace(new VariableDeclaration(key, new PropertyValue(value, isSensitive), null)),
                                                                                         context,
                                                                                         taskLog,
                                                                                         cancellationToken);

            // Every result is logged and its sensitive values registered, whether or not it
            // produced a token.
            oidcTokenRequestResults.UpdateSensitiveValuesAndWriteLogs(taskLog);
        }

        /// <summary>
        /// Contribute requests every token inline, so the returned list is always empty.
        /// </summary>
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
            await Contribute(deploymentTarget, environmentId, handler, targetManifest, command, variablesSnapshot, taskLog,
                cancellationToken);
            return Array.Empty<OidcTokenRequest>();
        }

        async Task ContributeAccountForStepPackageTarget(ExecutionsDeploymentTarget deploymentTarget,
                                                         string version,
                                                         DeploymentEnvironmentId environmentId,
                                                         IActionAndTargetScopedVariables variablesSnapshot,
                                                         Action<string, string, bool> setVariable,
                                                         VariableCollection variables,
                                                         ActionCommand command,
                                                         ITaskLog taskLog,
                                                         CancellationToken cancellationToken)
        {
            // For each account id in the target's inputs, the callback returns the details the
            // processor should use, with the Jwt set first when a token is obtained.
            await StepPackageInputProcessor.ProcessDeploymentTargetAccountsInInputs(deploymentTarget.Endpoint.DeploymentTargetType.Id,
                                                               version,
                                                               variablesSnapshot,
                                                               async accountId =>
                                                               {
                                                                   var account = await validatingSpaceAccountRetriever.GetByIdOrNameAndValidateScope(accountId,
                                                                       environmentId,
                                                                       command.ParentEnvironmentId,
                                                                       variablesSnapshot,
                                                                       taskLog,
                                                                       cancellationToken);
                                                                   // A null context means no token applies to this
                                                                   // account. Its details are returned unchanged and
                                                                   // nothing is written to the collection.
                                                                   var accountOidcContext = AccountOidcContext.Create(MapFromAccountToAccountReadModel.Map(account), command);

                                                                   if (accountOidcContext == null)
                                                                   {
                                                                       return account.Details;
                                                                   }

                                                                   // The token is requested immediately and the result
                                                                   // is passed to the contributor, which writes it into
                                                                   // the manifest's variables.
                                                                   var oidcTokenResult = await ContributeOpenIdConnectVariable(variables, accountOidcContext, cancellationToken);

                                                                   if (oidcTokenResult == null)
                                                                       return account.Details;

                                                                   oidcTokenResult.UpdateSensitiveValuesAndWriteLogs(taskLog);
                                                                   // The Jwt is set only when a token came back and the
                                                                   // details are OIDC-capable. A failed request still
                                                                   // has its logs written above.
                                                                   if (oidcTokenResult.HasToken && account.Details is IOpenIdConnectAccountDetails openIdAccount)
                                                                   {
                                                                       openIdAccount.Jwt = oidcTokenResult.Token!.Value;
                                                                   }

                                                                   return account.Details;
                                                               },
                                                               setVariable,
                                                               cancellationToken);

            // Masking runs after the processor has finished, so values it added through the setter
            // are included.
            taskLog.WithSensitiveValues(variables.GetSensitiveValues());
        }

        /// <summary>
        /// Follows the same steps as the target pass, but keyed by step type id and version. It
        /// also gives the processor a callback that masks each sensitive value as soon as it
        /// appears.
        /// </summary>
        async Task ContributeAccountForStepPackageStep(string stepTypeId,
                                                       string version,
                                                       DeploymentEnvironmentId environmentId,
                                                       IActionAndTargetScopedVariables variables,
                                                       Action<string, string, bool> setVariable,
                                                       ITaskLog taskLog,
                                                       VariableCollection variableCollection,
                                                       ActionCommand command,
                                                       CancellationToken cancellationToken)
        {
            await StepPackageInputProcessor.ProcessStepAccountsInInputs(stepTypeId,
                                                                       version,
                                                                       variables,
                                                                       async accountId =>
                                                                       {
                                                                           var account = await validatingSpaceAccountRetriever.GetByIdOrNameAndValidateScope(accountId,
                                                                               environmentId,
                                                                               command.ParentEnvironmentId,
                                                                               variables,
                                                                               taskLog,
                                                                               cancellationToken);
                                                                           var accountOidcContext = AccountOidcContext.Create(MapFromAccountToAccountReadModel.Map(account), command);

                                                                           if (accountOidcContext == null)
                                                                           {
                                                                               return account.Details;
                                                                           }

                                                                           var oidcTokenResult = await ContributeOpenIdConnectVariable(variableCollection, accountOidcContext, cancellationToken);

                                                                           if (oidcTokenResult == null)
                                                                               return account.Details;

                                                                           oidcTokenResult.UpdateSensitiveValuesAndWriteLogs(taskLog);
                                                                           if (oidcTokenResult.HasToken && account.Details is IOpenIdConnectAccountDetails openIdAccount)
                                                                           {
                                                                               openIdAccount.Jwt = oidcTokenResult.Token!.Value;
                                                                           }

                                                                           return account.Details;
                                                                       },
                                                                       setVariable,
                                                                       sensitiveValue => RegisterSensitiveValueForMasking(taskLog, sensitiveValue),
                                                                       cancellationToken);

            taskLog.WithSensitiveValues(variableCollection.GetSensitiveValues());
        }

        async Task ContributeRegularAccounts(ExecutionsEndpoint endpoint,
                                            IActionHandler handler,
                                            TargetManifest targetManifest,
                                            ActionCommand command,
                                            IActionAndTargetScopedVariables variablesSnapshot,
                                            ITaskLog taskLog,
                                            CancellationToken cancellationToken)
        {
            // The helper adds the account variables and reports both the accounts it used and
            // whether an OIDC token is still needed for them.
            var accountReadModelResult = await AddAccountVariablesToManifest.Add(AccountsReadModel, endpoint, handler, targetManifest, command, variablesSnapshot, taskLog, cancellationToken);

            if (accountReadModelResult.OidcTokenStillRequired)
            {
                var executionOidcContext = ExecutionOidcContext.Create(command.Deployment);
                // The contributor chooses which account to request a token for. A null result
                // means no request was made, so there is nothing to log.
                var envelopableOidcTokenRequestResult = await ContributeOpenIdConnectVariable(accountReadModelResult.Accounts, targetManifest.VariableCollection, executionOidcContext, cancellationToken);

                if(envelopableOidcTokenRequestResult == null)
                    return;

                envelopableOidcTokenRequestResult.UpdateSensitiveValuesAndWriteLogs(taskLog);
            }
        }

        /// <summary>
        /// Returns null without calling the requester when the contributor builds no request.
        /// Otherwise the result is written into the variables before it is returned.
        /// </summary>
        async Task<OidcTokenRequestResult?> ContributeOpenIdConnectVariable(IReadOnlyCollection<AccountReadModel> accounts, VariableCollection variables, ExecutionOidcContext executionOidcContext, CancellationToken cancellationToken)
        {
            var request = oidcTokenContributor.GetOidcTokenRequestForAccounts(accounts, executionOidcContext);
            if(request == null)
                return null;

            var result = await oidcTokenRequester.GetOidcTokenRequestResult(request, cancellationToken);
            oidcTokenContributor.ContributeOidcResult(variables, result);
            return result;
        }

        /// <summary>
        /// Unlike the overload above, this one always sends a request, because creating an id token
        /// request from an account context never returns null.
        /// </summary>
        async Task<OidcTokenRequestResult?> ContributeOpenIdConnectVariable(VariableCollection variables, AccountOidcContext accountOidcContext, CancellationToken cancellationToken)
        {
            var idTokenRequest = oidcTokenContributor.CreateIdTokenRequest(accountOidcContext);
            var value = await oidcTokenRequester.GetOidcTokenRequestResult(idTokenRequest, cancellationToken);

            oidcTokenContributor.ContributeOidcResult(variables, value);
            return value;
        }

        async Task<IReadOnlyList<OidcTokenRequestResult>> ContributeOpenIdTokenForAccountVariables(VariableCollection variables,
                                                                  Action<string, string, bool> setVariable,
                                                                  ExecutionOidcContext executionOidcContext,
                                                                  ITaskLog taskLog,
                                                                  CancellationToken cancellationToken)
        {
            // Builds one request for each empty Jwt placeholder found in the variables, then
            // resolves them all in one call to the requester.
            var tokenRequests = await oidcTokenContributor.GetOidcTokenRequestsForAccountVariables(variables, executionOidcContext, AccountsReadModel, taskLog, cancellationToken);
            var tokenResults = await oidcTokenRequester.GetOidcTokenRequestResults(tokenRequests, cancellationToken);
            foreach (var result in tokenResults)
            {
                // Results without a token are not written, but they stay in the returned list so
                // the caller still logs them.
                if (result.HasToken)
                {
                    // The result key is the placeholder's own name, so the token replaces the
                    // empty value and is marked sensitive.
                    setVariable.Invoke(result.Key, result.Token!.Value, true);
                }
            }

            return tokenResults;
        }

        /// <summary>
        /// Passed to the step processor so each sensitive value is masked as soon as it is
        /// produced, not only after the whole pass finishes.
        /// </summary>
        static void RegisterSensitiveValueForMasking(ITaskLog taskLog, string sensitiveValue) => taskLog.WithSensitiveValue(sensitiveValue);
    }
}
