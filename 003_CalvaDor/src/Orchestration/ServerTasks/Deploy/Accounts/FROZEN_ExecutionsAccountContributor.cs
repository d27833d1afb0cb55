/*
 * Adds account-derived variables, including OIDC tokens, to a target manifest's variable
 * collection before an action runs. Contribute runs several passes in a fixed order: accounts for
 * handlers that declare one, accounts named by step package target inputs, accounts named by step
 * package step inputs, the endpoint's own account, and last a scan for OIDC Jwt variables left
 * blank. Step package accounts go through the scope-validating retriever, so they are checked
 * against the deployment environment and its parent. Tokens are built inside a unit of work that
 * loads the space, project, environment, tenant and runbook for the deployment. Sensitive values
 * are registered with the task log so they can be masked. The other public methods run Contribute
 * and wrap its result differently.
 */
using Octopus.Core.Model.Accounts;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Data.Storage.User;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using Octopus.Core.Authentication;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.Features.Git;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.Core.StepPackages;
using Octopus.Core.VersionControlSystemStorage;
using Octopus.Git;
using CalvaDor.ExecutionsV2.MessageContracts;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;

using Octopus.Variables;
using ExecutionOutcome = CalvaDor.ExecutionsV2.Model.Executions.ExecutionOutcome;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Accounts
{
    public class FROZEN_ExecutionsAccountContributor : BaseAccountContributor, IExecutionsAccountContributor
    {
        /// <summary>
        /// Loads an account by id and checks its scope against the environment, the parent
        /// environment and the variables. The endpoint-account pass and the blank-Jwt pass load
        /// accounts through the base class's Get instead.
        /// </summary>
        private readonly IValidatingAccountRetriever accountRetriever;

        public FROZEN_ExecutionsAccountContributor(IValidatingAccountRetriever accountRetriever,
            IUnitOfWorkExecutor unitOfWorkExecutor,
            IStepPackageInputProcessor stepPackageInputProcessor,
            IOidcTokenGenerator oidcTokenGenerator): base(unitOfWorkExecutor, stepPackageInputProcessor, oidcTokenGenerator)
        {
            this.accountRetriever = accountRetriever;
        }

        /// <summary>
        /// The passes run in order and write through AddOrReplace, so a later pass overwrites any
        /// key set by an earlier one. The blank-Jwt scan runs last so it can see every Jwt variable
        /// the earlier passes left empty.
        /// </summary>
        public async Task Contribute(ExecutionsDeploymentTarget deploymentTarget,
                                     DeploymentEnvironmentId environmentId,
                                     IActionHandler handler,
                                     TargetManifest targetManifest,
                                     ActionCommand command,
                                     IActionAndTargetScopedVariables variablesSnapshot,
                                     ITaskLog taskLog,
                                     CancellationToken cancellationToken)
        {
            if (handler is IActionHandlerWithAccount handlerWithAccount)
            {
                // The endpoint may be null here. In that case accounts can only come from the
                // variable named by the handler.
                await ContributeAccountForSashimi(deploymentTarget?.Endpoint, handlerWithAccount, targetManifest, command, variablesSnapshot, taskLog, cancellationToken);
            }

            if (deploymentTarget?.Endpoint is ExecutionsStepPackageEndpoint)
            {
                // For step package targets, the version is read from a variable in the snapshot
                // rather than from the endpoint.
                var version = variablesSnapshot.GetRaw("Octopus.StepPackages.DeploymentTargetVersion");
                await ContributeAccountForStepPackageTarget(deploymentTarget, version, environmentId, variablesSnapshot, new Action<string, string, bool>((key, value, isSensitive) =>
                    {
                        targetManifest.VariableCollection.AddOrReplace(new VariableDeclaration(key, new PropertyValue(value, isSensitive)));
                    }),
                    targetManifest.VariableCollection, command, taskLog, cancellationToken);
            }

            // Step package steps declare their own account inputs, separate from those of the
            // target, so this pass runs even when the target pass already ran.
            if (command.Action.IsFromStepPackage)
            {
                await ContributeAccountForStepPackageStep(command.Action.ActionType,
                    command.Action.Version, environmentId, variablesSnapshot,
                    new Action<string, string, bool>((key, value, isSensitive) =>
                    {
                        targetManifest.VariableCollection.AddOrReplace(new VariableDeclaration(key, new PropertyValue(value, isSensitive)));
                    }), taskLog, targetManifest.VariableCollection, command, cancellationToken);
            }

            // This is not strictly required, but OIDC token generation can accept either an account or a deployment
            // target (environment, etc.), so this is to ensure that account stuff gets populated even if we didn't
            // need to do any other variable contribution so far.
            if (deploymentTarget?.Endpoint?.TryGetAccountId(out var endpointAccountId) == true)
            {
                // This account is loaded with the base Get, so it gets no environment scope check
                // here.
                var account = await Get(endpointAccountId, taskLog, cancellationToken);
                await ContributeOpenIdConnectVariable(targetManifest.VariableCollection, account, command, taskLog,
                    cancellationToken);

                // This is a historic oddity, since the sensitives are already registered there would be no reason to do it again, but the old behavior would register the
                // Sensitive values again in the PreExecutionCodeProcessor
                taskLog.WithSensitiveValues(targetManifest.VariableCollection.GetSensitiveValues());
            }

            // Only handle OIDC account generation when a step explicitly requests a token via AccountOutputVariables
            // This is a "second pass" to look for the explicit request and generate the token as needed
            // This is a historic oddity, since action handlers are static we don't have a way to contribute the value at that point in time, so this works around it
            await ContributeOpenIdTokenForAccountVariables(targetManifest.VariableCollection, taskLog, new Action<string, string, bool>((key, value, isSensitive) =>
            {
                targetManifest.VariableCollection.AddOrReplace(new VariableDeclaration(key, new PropertyValue(value, isSensitive)));
            }), command, cancellationToken);
        }

        public async Task<IReadOnlyList<OidcTokenRequest>> ContributeAndGetOutstandingOidcTokenRequests(ExecutionsDeploymentTarget deploymentTarget,
                                     DeploymentEnvironmentId environmentId,
                                     IActionHandler handler,
                                     TargetManifest targetManifest,
                                     ActionCommand command,
                                     IActionAndTargetScopedVariables variablesSnapshot,
                                     ITaskLog taskLog,
                                     CancellationToken cancellationToken)
        {
            // All contribution, token generation included, happens inside Contribute before this
            // returns.
            await Contribute(deploymentTarget, environmentId, handler, targetManifest, command, variablesSnapshot, taskLog, cancellationToken);
            // This implementation always generates OIDC tokens synchronously, so we don't have any outstanding requests
            return Array.Empty<OidcTokenRequest>();
        }

        /// <summary>
        /// Finds variables whose key ends in ".OpenIdConnect.Jwt" and has an empty value, and fills
        /// each with a freshly generated token for the account named by the key prefix. If token
        /// generation returns empty, because the account is not OIDC or generation failed, the
        /// variable stays blank.
        /// </summary>
        private async Task  ContributeOpenIdTokenForAccountVariables(VariableCollection variables,
                                                        ITaskLog taskLog,
                                                        Action<string, string, bool> setVariable,
                                                        ActionCommand command,
                                                        CancellationToken cancellationToken)
        {

            // The loop runs over this dictionary rather than over the collection, while
            // setVariable writes tokens back into the collection itself.
            var variableDictionary = variables.ToDictionary();
            // This is a "second pass" at contributing account related variables because the action handler is static, so it doesn't have access to the actual account
            // or OIDC configuration yet - so we look for a Jwt that have been left blank. This happens when a step that uses an action handler generates
            // an output of #{Account.@OpenIdConnect.Jwt}, at which point the system will then jump through these necessary hoops to generate one for them.
            foreach (var variable in variableDictionary)
            {
                if (variable.Key.EndsWith(".OpenIdConnect.Jwt") && variable.Value.IsNullOrEmpty())
                {
                    // Example: the key "Azure.OpenIdConnect.Jwt" yields "Azure", and the value of
                    // the variable "Azure" is then used as the account id.
                    var accountName = variable.Key.Substring(0, variable.Key.LastIndexOf(".OpenIdConnect.Jwt", StringComparison.Ordinal));
                    // If no variable carries the prefix as its name, this lookup decides what id
                    // reaches Get.
                    var id = variableDictionary.Get(accountName);
                    var account = await Get(id, taskLog, cancellationToken);
                    var idTokenGenerationResult = await GetOidcTokenGenerationResult(account, command, taskLog, cancellationToken);
                    if (!string.IsNullOrEmpty(idTokenGenerationResult))
                    {
                        setVariable(variable.Key, idTokenGenerationResult, true);
                        // All sensitive values in the collection are registered again after each
                        // token, so the new token is masked in later log output.
                        taskLog.WithSensitiveValues(variables.GetSensitiveValues());
                    }
                }
            }
        }

        /// <summary>
        /// The step package input processor finds the account inputs for this target type and
        /// version, and calls the callback once for each account id it meets. The callback
        /// validates the account, adds its OIDC token to the collection, and returns the account
        /// details. The processor then writes the expanded values through setVariable.
        /// </summary>
        private async Task ContributeAccountForStepPackageTarget(ExecutionsDeploymentTarget deploymentTarget,
                                                 string version,
                                                 DeploymentEnvironmentId environmentId,
                                                 IActionAndTargetScopedVariables variablesSnapshot,
                                                 Action<string, string, bool> setVariable,
                                                 VariableCollection variables,
                                                 ActionCommand command,
                                                 ITaskLog taskLog,
                                                 CancellationToken cancellationToken)
        {
            Account account = null;
            await StepPackageInputProcessor.ProcessDeploymentTargetAccountsInInputs(
                deploymentTarget.Endpoint.DeploymentTargetType.Id,
                version,
                variablesSnapshot,
                async (accountId) =>
                {
                    // Scope is checked against both the given environment and the command's parent
                    // environment.
                    account = await accountRetriever.GetAndValidateScope(accountId, environmentId, command.ParentEnvironmentId, variablesSnapshot, cancellationToken);
                    await ContributeOpenIdConnectVariable(variables, account, command, taskLog, cancellationToken);
                    return account.Details;
                }, setVariable, cancellationToken);
            // This is a historic oddity, since the sensitives are already registered there would be no reason to do it again, but the old behavior would register the
            // Sensitive values again in the PreExecutionCodeProcessor
            taskLog.WithSensitiveValues(variables.GetSensitiveValues());
        }

        /// <summary>
        /// Works like the target pass, but uses the step type and version. The processor also
        /// reports each sensitive value through a callback, which registers it for masking as soon
        /// as it is found.
        /// </summary>
        private async Task ContributeAccountForStepPackageStep(string stepTypeId,
                                                 string? version,
                                                 DeploymentEnvironmentId environmentId,
                                                 IActionAndTargetScopedVariables variables,
                                                 Action<string, string, bool> setVariable,
                                                 ITaskLog taskLog,
                                                 VariableCollection variableCollection,
                                                 ActionCommand command,
                                                 CancellationToken cancellationToken)
        {
            Account account = null;
            await StepPackageInputProcessor.ProcessStepAccountsInInputs(
                stepTypeId,
                version,
                variables,
                async (accountId) =>
                {
                    account = await accountRetriever.GetAndValidateScope(accountId, environmentId, command.ParentEnvironmentId, variables, cancellationToken);
                    await ContributeOpenIdConnectVariable(variableCollection, account, command, taskLog, cancellationToken);
                    return account.Details;
                }, setVariable,
                sensitiveValue => RegisterSensitiveValueForMasking(taskLog, sensitiveValue),
                cancellationToken);
            // This is a historic oddity, since the sensitives are already registered there would be no reason to do it again, but the old behavior would register the
            // Sensitive values again in the PreExecutionCodeProcessor
            taskLog.WithSensitiveValues(variableCollection.GetSensitiveValues());
        }

        /// <summary>
        /// Account ids are picked in this order. First comes the manifest variable named by the
        /// handler's StepBasedVariableNameForAccountIds. Next come all account ids of a step
        /// package endpoint. Last comes the endpoint's single account id. Example: if that variable
        /// holds "Accounts-1", only that account is used and the endpoint is ignored.
        /// </summary>
        private async Task ContributeAccountForSashimi(ExecutionsEndpoint endpoint, IActionHandlerWithAccount handler,
            TargetManifest targetManifest, ActionCommand command,
            IActionAndTargetScopedVariables variablesSnapshot, ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            var accountVariableName = handler.StepBasedVariableNameForAccountIds;
            var targetBasedAccountIds =
                targetManifest.VariableCollection.ToDictionary().Get(accountVariableName, null);
            string[] accountIds = [];

            if (string.IsNullOrEmpty(targetBasedAccountIds))
            {
                switch (endpoint)
                {
                    case ExecutionsStepPackageEndpoint stepPackage:
                        accountIds = stepPackage.AccountIds.ToArray();
                        break;
                    // This discard pattern matches any non-step-package endpoint that reports an
                    // account id. A null endpoint fails the condition and leaves the array empty.
                    case var _ when endpoint?.TryGetAccountId(out var accountId) == true:
                        accountIds = [accountId];
                        break;
                }

                // With no ids, the loop below does nothing, and only this verbose message records
                // that fact.
                if (accountIds.Length == 0)
                {
                    taskLog.Verbose(
                        "An account identifier was not found. This can occur if a step is configured to use an instance role on a worker, or when the role(s) of the step are scoped to deployment targets that are not compatible with the given step type.");
                }
            }
            else
            {
                // The variable's value is taken as one id and is not split.
                accountIds = [targetBasedAccountIds!];
            }

            var contributedOidc = false;
            foreach (var accountId in accountIds)
            {
                // Scope here uses the deployment's environment from the command, not the
                // environmentId that was passed to Contribute.
                var account = await accountRetriever.GetAndValidateScope(accountId,
                    command.Deployment.EnvironmentId,
                    command.ParentEnvironmentId,
                    variablesSnapshot,
                    cancellationToken);

                // Each account's variables are gathered in a fresh collection, so its sensitive
                // values are registered before the collection is merged into the manifest with
                // Extend.
                var accountVariables = new VariableCollection();
                account.ContributeVariables(accountVariables);
                // Only the first account in the list gets a token attempt, even when that account
                // is not an OIDC account.
                if (!contributedOidc)
                {
                    await ContributeOpenIdConnectVariable(accountVariables, account, command, taskLog, cancellationToken);
                    contributedOidc = true;
                }
                taskLog.WithSensitiveValues(accountVariables.GetSensitiveValues());
                targetManifest.VariableCollection.Extend(accountVariables);
            }
        }

        /// <summary>
        /// Does nothing for non-OIDC accounts. Otherwise it adds the token variable with whatever
        /// GetOidcTokenGenerationResult returns, which is an empty string when generation fails.
        /// </summary>
        private async Task ContributeOpenIdConnectVariable(VariableCollection variables, Account account, ActionCommand command, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            if (!IsOidcAccount(account))
            {
                return;
            }

            var idTokenGenerationResult = await GetOidcTokenGenerationResult(account, command, taskLog, cancellationToken);
            AddIdTokenVariable(variables, idTokenGenerationResult);
        }

        /// <summary>
        /// Inside one unit of work, reads the deployment's space, project and environment, and also
        /// the parent environment, tenant and runbook when they apply. It builds an execution OIDC
        /// context from them and asks the generator for a token. It returns the token, or an empty
        /// string for non-OIDC accounts or failed generation.
        /// </summary>
        private async Task<string> GetOidcTokenGenerationResult(Account account, ActionCommand command, ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            if (!IsOidcAccount(account))
            {
                return string.Empty;
            }

            return await this.Executor.Execute<IReadOnlyDocumentStore<Space, string>,
                IReadOnlyDocumentStore<Project, string>,
                IReadOnlyDocumentStore<DeploymentEnvironmentBase, string>, IReadOnlyDocumentStore<Tenant, string>,
                IReadOnlyDocumentStore<Runbook, RunbookIdentifier>,
                IReadOnlyDocumentStore<RunbookSnapshot, string>, string>
                (
                    async (spaceStore, projectStore,
                        environmentStore, tenantStore, runbookStore, runbookRunSnapshotStore, ctx) =>
                    {
                        var space = await spaceStore.GetAsync(command.Deployment.SpaceId.Value, ctx);
                        var project = await projectStore.GetAsync(command.Deployment.ProjectId.Value, ctx);
                        var environment = await environmentStore.GetAsync(command.Deployment.EnvironmentId.Value, ctx);
                        DeploymentEnvironmentBase? parentEnvironment = null;
                        // For an ephemeral environment, the parent environment is loaded, and the
                        // context below uses it in place of the ephemeral one.
                        if (environment is EphemeralDeploymentEnvironment ephemeralEnvironment)
                        {
                            parentEnvironment = await environmentStore.GetAsync(ephemeralEnvironment.ParentEnvironmentId, ctx);
                        }
                        Tenant? tenant = null;
                        // The tenant is loaded only for tenanted deployments. Otherwise it stays
                        // null in the context.
                        if (command.Deployment.TenantId != null)
                        {
                            tenant = await tenantStore.GetAsync(command.Deployment.TenantId.Value, ctx);
                        }

                        Runbook? runbook = null;
                        // A runbook is loaded only for runbook executions. Deployments pass a null
                        // runbook into the context.
                        if (command.Deployment.ExecutionType == ExecutionType.Runbook)
                        {
                            var runbooksInGit = project.PersistenceSettings.HasRunbooksInGit();
                            // The snapshot and owner ids come from the deployment's execution ids,
                            // converted to their runbook forms.
                            var snapshot = await runbookRunSnapshotStore.GetAsync(command.Deployment.ExecutionSnapshotId.ToRunbookRunSnapshotId().Value, ctx);
                            var runbookOwnerId = command.Deployment.ExecutionOwnerId.ToRunbookRunOwnerId().Value;
                            // Git-backed runbooks are loaded at the snapshot's commit when one
                            // was recorded; otherwise the database copy is used.
                            if (runbooksInGit && snapshot.GitReference?.GitCommit != null)
                            {
                                runbook = await runbookStore.GetAsync(new RunbookGitId(project.Id.ToProjectId(),
                                    snapshot
                                        .GitReference
                                        .GitCommit.ToGitRef(), runbookOwnerId), ctx);
                            }
                            else
                            {
                                runbook = await runbookStore.GetAsync(new RunbookDatabaseId(runbookOwnerId), ctx);
                            }
                        }

                        var context = new ExecutionOpenIdConnectContext(space, account, project, null,
                            parentEnvironment ?? environment, tenant,
                            command.Deployment.ExecutionType,
                            runbook);
                        var idTokenGenerationResult = OidcTokenGenerator.GenerateOidcToken(context);
                        if (idTokenGenerationResult.IsSuccess)
                        {
                            // The token is also written onto the account's details, so code
                            // holding this account object sees the Jwt as well as the returned
                            // string.
                            if (account.Details is IOpenIdConnectAccountDetails oidcAccount)
                            {
                                oidcAccount.Jwt = idTokenGenerationResult.Value.Token;
                            }
                            // The token is handed to OpenIdTokenLogger along with the task log
                            // before it is returned.
                            OpenIdTokenLogger.OpenIdConnectTokenLogger(taskLog,
                                idTokenGenerationResult.Value.Token);
                            return idTokenGenerationResult.Value.Token;
                        }

                        taskLog.Warn(
                            $"Unable to generate OIDC token for account {account.Name}, token generation failed with ${idTokenGenerationResult.ErrorString} ");
                        // Failure returns an empty string rather than throwing, so the callers add
                        // an empty token or leave the Jwt variable blank.
                        return string.Empty;
                    }, cancellationToken, nameof(GetOidcTokenGenerationResult));
        }

        private static void RegisterSensitiveValueForMasking(ITaskLog taskLog, string sensitiveValue)
        {
            taskLog.WithSensitiveValue(sensitiveValue);
        }

        /// <summary>
        /// Runs Contribute through the non-resilient outcome helper. The helper supplies the
        /// cancellation token that reaches Contribute.
        /// </summary>
        public async Task<ExecutionOutcome> ContributeAndGetOutcome(ExecutionsDeploymentTarget deploymentTarget, DeploymentEnvironmentId environmentId,
            IActionHandler handler, TargetManifest targetManifest, ActionCommand command,
            IActionAndTargetScopedVariables variablesSnapshot, ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            return await ExecutionOutcome.CreateOutcomeForNonResilientExecutionAsync(
                async ct => await Contribute(deploymentTarget, environmentId, handler, targetManifest, command, variablesSnapshot, taskLog, ct), cancellationToken);
        }
    }
}
