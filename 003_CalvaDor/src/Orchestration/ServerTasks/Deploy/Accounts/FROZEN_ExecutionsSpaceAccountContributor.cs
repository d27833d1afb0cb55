/*
 * Adds account-related variables, including OIDC id tokens, to a target manifest's variable
 * collection before an action runs on an executions target. `Contribute` runs five independent
 * checks in a fixed order: accounts for a handler that uses accounts, accounts read from a step
 * package target's inputs, accounts read from a step package step's inputs, the endpoint's own
 * account, and then a final pass that fills any empty ".OpenIdConnect.Jwt" variable. Accounts are
 * resolved through the validating retriever or the inherited `Get`. Tokens are produced inside a
 * unit of work that loads the space, project, environment, tenant and runbook for the context.
 * After most phases, the collection's sensitive values are handed to the task log for masking. Two
 * public wrappers call `Contribute`: one returns no outstanding token requests, and the other
 * wraps the call in an execution outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.CoreUtilities.Extensions;
using Octopus.Core.Authentication;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Environments;
using Octopus.Core.Model.Projects;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.Core.StepPackages;
using Octopus.Diagnostics;
using Octopus.Git;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.ExecutionsV2.MessageContracts.ServiceBus.TinyType;
using CalvaDor.ExecutionsV2.Model.Executions;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.MessageContracts.Features.Projects;
using CalvaDor.Orchestration.ServerTasks;
using Octopus.TinyTypes;
using Octopus.Variables;
using ExecutionOutcome = CalvaDor.ExecutionsV2.Model.Executions.ExecutionOutcome;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Accounts;

/// <summary>
/// Uses the base contributor for `Executor`, `StepPackageInputProcessor`, `OidcTokenGenerator`,
/// `Get`, `IsOidcAccount` and `AddIdTokenVariable`; this class only decides which accounts apply
/// and where their variables go.
/// </summary>
public class FROZEN_ExecutionsSpaceAccountContributor : BaseSpaceAccountContributor, IExecutionsAccountContributor
{
    /// <summary>
    /// Resolves an account id and checks it against the environment, the parent environment and the
    /// variables. The sashimi and step package phases use it, while the endpoint phase and the Jwt
    /// fill pass use the inherited `Get`.
    /// </summary>
    readonly IValidatingAccountRetriever accountRetriever;

    /// <summary>
    /// The retriever is kept here; every other dependency is passed to the base class.
    /// </summary>
    public FROZEN_ExecutionsSpaceAccountContributor(IValidatingAccountRetriever accountRetriever,
        IUnitOfWorkExecutor unitOfWorkExecutor,
        IStepPackageInputProcessor stepPackageInputProcessor,
        IOidcTokenGenerator oidcTokenGenerator)
        : base(unitOfWorkExecutor,
            stepPackageInputProcessor,
            oidcTokenGenerator)
    {
        this.accountRetriever = accountRetriever;
    }

    /// <summary>
    /// The phases are separate ifs, so one call can run several of them. The last pass runs
    /// unconditionally and sees every variable the earlier phases added, so any
    /// ".OpenIdConnect.Jwt" value still empty by then gets a token if its account is OIDC.
    /// </summary>
    public async Task Contribute(
        ExecutionsDeploymentTarget deploymentTarget,
        DeploymentEnvironmentId environmentId,
        IActionHandler handler,
        TargetManifest targetManifest,
        ActionCommand command,
        IActionAndTargetScopedVariables variablesSnapshot,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        // Assigned only through the out parameter in the endpoint check below, and read only when
        // that check succeeds.
        string endpointAccountId;

        // Handlers that declare an account variable name get the account's own variables merged
        // into the manifest.
        if (handler is IActionHandlerWithAccount handlerWithAccount)
        {
            await ContributeAccountForSashimi(
                deploymentTarget?.Endpoint,
                handlerWithAccount,
                targetManifest,
                command,
                variablesSnapshot,
                taskLog,
                cancellationToken);
        }

        // A null target or endpoint fails the type test, so this phase is skipped rather than
        // throwing.
        if (deploymentTarget?.Endpoint is ExecutionsStepPackageEndpoint)
        {
            // The target type's version is read raw from the snapshot and passed to the processor
            // with the type id, so inputs are read against that version.
            var version = variablesSnapshot.GetRaw("Octopus.StepPackages.DeploymentTargetVersion");
            await ContributeAccountForStepPackageTarget(deploymentTarget,
                version,
                environmentId,
                variablesSnapshot, (key, value, isSensitive) =>
                {
                    // `AddOrReplace` overwrites an existing key, so a value the processor writes
                    // replaces any earlier value under the same name.
                    targetManifest.VariableCollection.AddOrReplace(
                        new VariableDeclaration(key, new PropertyValue(value, isSensitive)));
                },
                targetManifest.VariableCollection,
                command,
                taskLog,
                cancellationToken);
        }

        // Only steps from a step package have account inputs declared by the step type and
        // version.
        if (command.Action.IsFromStepPackage)
        {
            await ContributeAccountForStepPackageStep(command.Action.ActionType,
                command.Action.Version,
                environmentId,
                variablesSnapshot,
                (key, value, isSensitive) =>
                {
                    targetManifest.VariableCollection.AddOrReplace(
                        new VariableDeclaration(key, new PropertyValue(value, isSensitive)));
                },
                taskLog,
                targetManifest.VariableCollection,
                command,
                cancellationToken);
        }

        // The `== true` comparison turns a null target or endpoint (a null result) into false, so
        // the block runs only when the endpoint really reports an account id.
        if (deploymentTarget?.Endpoint?.TryGetAccountId(out endpointAccountId) == true)
        {
            var account = await Get(endpointAccountId, taskLog, cancellationToken);
            await ContributeOpenIdConnectVariable(targetManifest.VariableCollection, account, command, taskLog, cancellationToken);
            // Registered after the OIDC variable is added, so a new token is masked in later log
            // output.
            taskLog.WithSensitiveValues(targetManifest.VariableCollection.GetSensitiveValues());
        }

        // The setter writes straight into the manifest collection, replacing the empty Jwt entry
        // in place.
        await ContributeOpenIdTokenForAccountVariables(targetManifest.VariableCollection,
            taskLog,
            (key, value, isSensitive) =>
            {
                targetManifest.VariableCollection.AddOrReplace(
                    new VariableDeclaration(key, new PropertyValue(value, isSensitive)));
            }, command, cancellationToken);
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
        // Runs the full contribution first; any token this contributor can make is already in the
        // manifest when the list is returned.
        await Contribute(
            deploymentTarget,
            environmentId,
            handler,
            targetManifest,
            command,
            variablesSnapshot,
            taskLog,
            cancellationToken);

        // This contributor never creates any outstanding OIDC token generation requests.
        return [];
    }

    /// <summary>
    /// Fills empty Jwt variables by finding their account id under the same prefix. Example: an
    /// empty "X.OpenIdConnect.Jwt" leads to the account id stored under "X", then that account's
    /// token is written back to "X.OpenIdConnect.Jwt".
    /// </summary>
    async Task ContributeOpenIdTokenForAccountVariables(
        VariableCollection variables,
        ITaskLog taskLog,
        Action<string, string, bool> setVariable,
        ActionCommand command,
        CancellationToken cancellationToken)
    {
        // The account id for each Jwt key is read from this same dictionary, so the prefix
        // variable must already be present in the collection.
        var variableDictionary = variables.ToDictionary();

        foreach (var variable in variableDictionary)
        {
            // A Jwt that already has a value is left alone, which keeps tokens written by earlier
            // phases from being regenerated.
            if (variable.Key.EndsWith(".OpenIdConnect.Jwt") && variable.Value.IsNullOrEmpty())
            {
                // Strips the last ".OpenIdConnect.Jwt" with ordinal comparison, keeping everything
                // before it as the account id key.
                var accountIdKey = variable.Key.Substring(0, variable.Key.LastIndexOf(".OpenIdConnect.Jwt", System.StringComparison.Ordinal));
                var accountId = variableDictionary.Get(accountIdKey);
                var account = await Get(accountId, taskLog, cancellationToken);
                var idToken = await GetOidcTokenGenerationResult(account, command, taskLog, cancellationToken);

                // An empty result means the account is not OIDC or generation failed (a warning
                // was logged), and the variable stays empty.
                if (!string.IsNullOrEmpty(idToken))
                {
                    setVariable(variable.Key, idToken, true);
                    taskLog.WithSensitiveValues(variables.GetSensitiveValues());
                }
            }
        }
    }

    /// <summary>
    /// The processor calls the callback once for each account id it finds in the target's inputs.
    /// Each call resolves and scope-checks the account, adds the OIDC variable, and returns the
    /// details for the processor to write through `setVariable`.
    /// </summary>
    async Task ContributeAccountForStepPackageTarget(
        ExecutionsDeploymentTarget deploymentTarget,
        string version,
        DeploymentEnvironmentId environmentId,
        IActionAndTargetScopedVariables variablesSnapshot,
        Action<string, string, bool> setVariable,
        VariableCollection variables,
        ActionCommand command,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        SpaceAccount account = null;

        // Endpoint is not null here because `Contribute` only calls this after matching it as a
        // step package endpoint.
        await StepPackageInputProcessor.ProcessDeploymentTargetAccountsInInputs(
            deploymentTarget.Endpoint.DeploymentTargetType.Id,
            version,
            variablesSnapshot,
            async accountId =>
            {
                // `environmentId` comes from the caller, while the parent environment comes from
                // the command.
                account = await accountRetriever.GetAndValidateScope(accountId,
                    environmentId,
                    command.ParentEnvironmentId,
                    variablesSnapshot,
                    cancellationToken);
                await ContributeOpenIdConnectVariable(variables, account, command, taskLog, cancellationToken);

                // Returning the details lets the processor turn account fields into input
                // variables.
                return account.Details;
            },
            setVariable,
            cancellationToken);
        // Masking is registered once, after every account input has been handled.
        taskLog.WithSensitiveValues(variables.GetSensitiveValues());
    }

    /// <summary>
    /// Works like the target variant but uses the step type id and version, and also takes a
    /// callback that masks individual sensitive values the processor reports.
    /// </summary>
    async Task ContributeAccountForStepPackageStep(
        string stepTypeId,
        string version,
        DeploymentEnvironmentId environmentId,
        IActionAndTargetScopedVariables variables,
        Action<string, string, bool> setVariable,
        ITaskLog taskLog,
        VariableCollection variableCollection,
        ActionCommand command,
        CancellationToken cancellationToken)
    {
        SpaceAccount account = null;

        // Besides the account callback and setter, this variant passes a masking callback for
        // single sensitive values.
        await StepPackageInputProcessor.ProcessStepAccountsInInputs(
            stepTypeId,
            version,
            variables,
            async accountId =>
            {
                account = await accountRetriever.GetAndValidateScope(accountId,
                    environmentId,
                    command.ParentEnvironmentId,
                    variables,
                    cancellationToken);
                await ContributeOpenIdConnectVariable(variableCollection, account, command, taskLog, cancellationToken);

                return account.Details;
            },
            setVariable,
            sensitiveValue => { RegisterSensitiveValueForMasking(taskLog, sensitiveValue); },
            cancellationToken);
        taskLog.WithSensitiveValues(variableCollection.GetSensitiveValues());
    }

    /// <summary>
    /// Picks account ids with a set precedence. A non-empty step variable named by the handler
    /// wins. Otherwise a step package endpoint gives all its ids, and any other endpoint gives its
    /// single id, if it has one.
    /// </summary>
    async Task ContributeAccountForSashimi(
        ExecutionsEndpoint endpoint,
        IActionHandlerWithAccount handler,
        TargetManifest targetManifest,
        ActionCommand command,
        IActionAndTargetScopedVariables variablesSnapshot,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        // The handler names the variable, and its value is read from the manifest, not from the
        // snapshot.
        var variableNameForAccounts = handler.StepBasedVariableNameForAccountIds;
        var accountsVariable = targetManifest.VariableCollection.ToDictionary().Get(variableNameForAccounts);

        string[] accountIds = [];
        // An empty or missing step variable falls back to the endpoint.
        if (string.IsNullOrEmpty(accountsVariable))
        {
            if (endpoint is ExecutionsStepPackageEndpoint stepPackageEndpoint)
                accountIds = stepPackageEndpoint.AccountIds.ToArray();
            else if (endpoint?.TryGetAccountId(out var accountId) == true)
                accountIds = [accountId];

            // With no ids, the loop below does nothing, so only this verbose note records the
            // absence.
            if (accountIds.Length == 0)
            {
                taskLog.Verbose("An account identifier was not found. " +
                                "This can occur if a step is configured to use an instance role on a worker, " +
                                "or when the role(s) of the step are scoped to deployment targets that are not compatible with the given step type.");
            }
        }
        else
        {
            // The whole variable value is treated as one account id.
            accountIds = [accountsVariable];
        }

        // Only the first account gets an OIDC id token variable. Example: with ids [A, B], both
        // OIDC, only A's collection gets a token here, and B's variables are merged without one.
        var contributedOidc = false;
        foreach (var accountId in accountIds)
        {
            // Scope is checked against the deployment's environment, not the `environmentId` that
            // `Contribute` received.
            var account = await accountRetriever.GetAndValidateScope(
                accountId,
                command.Deployment.EnvironmentId,
                command.ParentEnvironmentId,
                variablesSnapshot, 
                cancellationToken);
            // A fresh collection per account lets its sensitive values be registered for masking
            // before they are merged into the manifest.
            var accountVariables = new VariableCollection();
            account.ContributeVariables(accountVariables);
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
    /// Does nothing for non-OIDC accounts; otherwise it generates a token and adds it to the given
    /// collection.
    /// </summary>
    async Task ContributeOpenIdConnectVariable(
        VariableCollection variables, 
        SpaceAccount account,
        ActionCommand command,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        if(!IsOidcAccount(account))
            return;

        var idToken = await GetOidcTokenGenerationResult(account, command, taskLog, cancellationToken);
        
        AddIdTokenVariable(variables, idToken);
    }
    
    /// <summary>
    /// Returns an empty string for non-OIDC accounts or a failed generation. Otherwise it loads the
    /// deployment's context through read-only stores inside a unit of work and returns the
    /// generated token.
    /// </summary>
    async Task<string> GetOidcTokenGenerationResult(
        SpaceAccount account,
        ActionCommand command,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        if(!IsOidcAccount(account))
            return string.Empty;
        
        return await Executor.Execute<IReadOnlyDocumentStore<Octopus.Core.Model.Spaces.Space, string>,
            IReadOnlyDocumentStore<Octopus.Core.Model.Projects.Project, string>,
            IReadOnlyDocumentStore<Octopus.Core.Model.Projects.ProjectGroup, string>,
            IReadOnlyDocumentStore<Octopus.Core.Model.Environments.DeploymentEnvironmentBase, string>,
            IReadOnlyDocumentStore<Octopus.Core.Model.Tenants.Tenant, string>,
            IReadOnlyDocumentStore<Octopus.Core.Model.Projects.Runbook, Octopus.Core.Model.Projects.RunbookIdentifier>,
            IReadOnlyDocumentStore<Octopus.Core.Model.Projects.RunbookSnapshot, string>, string>(async (spaceStore, projectStore, projectGroupStore, environmentStore, tenantStore, runbookStore, runbookSnapshotStore, ctx) =>
        {
            var space = await spaceStore.GetAsync(command.Deployment.SpaceId.Value, ctx);
            var project = await projectStore.GetAsync(command.Deployment.ProjectId.Value, ctx);
            // The project group comes from the loaded project, so the project must load before it.
            var projectGroup = await projectGroupStore.GetAsync(project.ProjectGroupId, ctx);
            var environment = await environmentStore.GetAsync(command.Deployment.EnvironmentId.Value, ctx);
            // For an ephemeral environment, the token context uses its parent environment;
            // otherwise it uses the environment itself (see `parentEnvironment ?? environment`
            // below).
            DeploymentEnvironmentBase parentEnvironment = null;
            if (environment is EphemeralDeploymentEnvironment ephemeralDeploymentEnvironment)
            {
                parentEnvironment = await environmentStore.GetAsync(ephemeralDeploymentEnvironment.ParentEnvironmentId, ctx);
            }

            // Tenant stays null for untenanted deployments.
            Tenant tenant = null;
            if (command.Deployment.TenantId != null)
            {
                tenant = await tenantStore.GetAsync(command.Deployment.TenantId.Value, ctx);
            }
            
            // A runbook is loaded only for runbook executions; deployments leave it null in the
            // context.
            Runbook runbook = null;
            if (command.Deployment.ExecutionType == ExecutionType.Runbook)
            {
                var runbooksInGit = project.PersistenceSettings.HasRunbooksInGit();
                var runbookSnapshot = await runbookSnapshotStore.GetAsync(command.Deployment.ExecutionSnapshotId.ToRunbookRunSnapshotId().Value, ctx);
                var runbookRunOwnerId = command.Deployment.ExecutionOwnerId.ToRunbookRunOwnerId().Value;
                // The Git-keyed lookup is used only when the project keeps runbooks in Git and the
                // snapshot records a commit. Otherwise the runbook is read by its database id.
                if (runbooksInGit && runbookSnapshot.GitReference?.GitCommit != null)
                {
                    runbook = await runbookStore.GetAsync(new RunbookGitId(project.Id.ToProjectId(), runbookSnapshot.GitReference.GitCommit.ToGitRef(), runbookRunOwnerId), ctx);
                }
                else
                {
                    runbook = await runbookStore.GetAsync(new RunbookDatabaseId(runbookRunOwnerId), ctx);
                }
            }

            var oidcExecutionContext = new ExecutionOpenIdConnectContext(
                space,
                account,
                project,
                projectGroup,
                parentEnvironment ?? environment,
                tenant,
                command.Deployment.ExecutionType,
                runbook);

            // Success gives the token; failure gives an error string that is reported in the
            // warning below.
            var maybeIdToken = OidcTokenGenerator.GenerateOidcToken(oidcExecutionContext);
            if (maybeIdToken.IsSuccess)
            {
                // The token is also stored on the account's details when they support OIDC, so the
                // same account object now carries the Jwt.
                if(account.Details is IOpenIdConnectAccountDetails openIdConnectDetails)
                    openIdConnectDetails.Jwt = maybeIdToken.Value.Token;

                // Before we return the id token we will log the details for diagnostics
                OpenIdTokenLogger.OpenIdConnectTokenLogger(taskLog, maybeIdToken.Value.Token);
                return maybeIdToken.Value.Token;
            }

            // On failure the token is not thrown; the caller gets an empty string and the variable
            // stays unset or empty.
            taskLog.Warn(
                $"Unable to generate OIDC token for account {account.Name}, token generation failed with ${maybeIdToken.ErrorString} ");

            return string.Empty;
        }, cancellationToken, nameof(GetOidcTokenGenerationResult));
    }
    
    /// <summary>
    /// Masks one value as the step package processor reports it.
    /// </summary>
    static void RegisterSensitiveValueForMasking(ITaskLog taskLog, string sensitiveValue)
    {
        taskLog.WithSensitiveValue(sensitiveValue);
    }

    /// <summary>
    /// Runs `Contribute` inside an outcome helper for a non-resilient execution, passing it the
    /// token the helper supplies rather than the original one.
    /// </summary>
    public async Task<ExecutionOutcome> ContributeAndGetOutcome(
        ExecutionsDeploymentTarget deploymentTarget,
        DeploymentEnvironmentId environmentId,
        IActionHandler handler,
        TargetManifest targetManifest,
        ActionCommand command,
        IActionAndTargetScopedVariables variablesSnapshot,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        return await ExecutionOutcome.CreateOutcomeForNonResilientExecutionAsync(async ct => await Contribute(
            deploymentTarget,
            environmentId,
            handler,
            targetManifest,
            command,
            variablesSnapshot,
            taskLog,
            ct
        ), cancellationToken);
    }
}
