/*
 * Resolves accounts for a deployment action, checks that each one is in scope, and merges each
 * account's contributed variables into the target manifest. Account ids come either from a
 * step-based variable named by the handler or from the endpoint. Each id is resolved by id or name
 * in the space, then on the platform by id, then as a variable whose value is an account id or
 * name. Scope checks cover the environment or its parent and then tenant tags, and any failure
 * throws ControlledFailureException. A separate lookup resolves in the space only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.Features.Tenants;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using Octopus.Shared;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.Model.Accounts;

/// <summary>
/// Extension methods on IAccountsReadModel, with all lookups routed through
/// GetSpaceAccountOrNullByIdOrName and GetPlatformAccountOrNullById.
/// </summary>
public static class OldAccountsReadModelExtensionMethods
{
    /// <summary>
    /// Processes accounts in id order and changes the manifest and task log as it goes. If a later
    /// account fails, the variables of earlier accounts are already in the manifest. With no ids,
    /// it returns an empty result with OidcTokenStillRequired false.
    /// </summary>
    public static async Task<AddAccountVariablesResult> OldAddAccountVariablesToManifest(this IAccountsReadModel accountsReadModel,
                                                                                            ExecutionsEndpoint endpoint,
                                                                                            IActionHandler handler,
                                                                                            TargetManifest targetManifest,
                                                                                            ActionCommand command,
                                                                                            IActionAndTargetScopedVariables variableDictionary,
                                                                                            ITaskLog taskLog,
                                                                                            CancellationToken cancellationToken)
    {
        // May be empty. That case only writes a verbose log line and is not treated as an error.
        var accountIds = GetAccountIds(endpoint, handler, targetManifest, taskLog);

        // Becomes true as soon as any resolved account is OIDC, and it never resets.
        var oidcTokenRequired = false;
        var accounts = new List<AccountReadModel>();

        foreach (var accountId in accountIds)
        {
            // Resolution and scope validation throw on failure, so only valid accounts reach the
            // lines below.
            var account = await GetAndValidateScope(accountsReadModel,
                                                    accountId,
                                                    command.Deployment.EnvironmentId,
                                                    command.ParentEnvironmentId,
                                                    variableDictionary,
                                                    command.GetTenantTags(),
                                                    cancellationToken,
                                                    taskLog);
            // GetOrThrow makes a missing variable set fail the whole call rather than skip that
            // account.
            var variables = account.ContributedVariables.GetOrThrow();
            if (account.IsOidc)
            {
                oidcTokenRequired = true;
            }

            // Sensitive values are registered with the task log before the variables are added to
            // the manifest, so they are masked in any later log output.
            taskLog.WithSensitiveValues(variables.GetSensitiveValues());
            targetManifest.VariableCollection.Extend(variables);
            accounts.Add(account);
        }

        // Returns every resolved account in the order processed, along with the OIDC flag.
        return new AddAccountVariablesResult(accounts)
        {
            OidcTokenStillRequired = oidcTokenRequired
        };
    }

    /// <summary>
    /// Returns the account ids in priority order. A non-empty step-based variable wins and returns
    /// a single id. Otherwise the ids come from the endpoint.
    /// </summary>
    static List<string> GetAccountIds(ExecutionsEndpoint endpoint, IActionHandler handler,
                                                                    TargetManifest targetManifest,
                                                                    ITaskLog taskLog)
    {
        var accountIds = new List<string>();
        // Only handlers that implement IActionHandlerWithAccount name a step-based variable. Other
        // handlers go straight to the endpoint.
        if (handler is IActionHandlerWithAccount withAccount)
        {
            // Check if the account should be pulled from a step-based variable rather than the Account
            var variableNameContainingAccountIds = withAccount.StepBasedVariableNameForAccountIds;
            // A missing variable reads as null and an empty value is ignored, so both fall through
            // to the endpoint lookup.
            var accountIdFromVariable = targetManifest.VariableCollection.ToDictionary().Get(variableNameContainingAccountIds, null);
            if (!string.IsNullOrEmpty(accountIdFromVariable))
            {
                accountIds.Add(accountIdFromVariable);
                return accountIds;
            }
        }

        // Step package endpoints can carry several account ids, and all of them are used.
        if (endpoint is ExecutionsStepPackageEndpoint stepPackageEndpoint)
        {
            accountIds.AddRange(stepPackageEndpoint.AccountIds);
        }
        else if (endpoint?.TryGetAccountId(out var accountId) is true)
        {
            accountIds.Add(accountId);
        }

        // An empty list is logged only at verbose level, because no account may be expected in
        // some setups.
        if (accountIds.Count == 0)
        {
            taskLog.Verbose("An account identifier was not found. This can occur if a step is configured to use an instance role on a worker, or when the role(s) of the step are scoped to deployment targets that are not compatible with the given step type.");
        }

        return accountIds;
    }

    /// <summary>
    /// Resolves first and validates scope second. The task log is optional and is used only for the
    /// verbose line naming the resolved id.
    /// </summary>
    public static async Task<AccountReadModel> GetAndValidateScope(IAccountsReadModel accountsReadModel,
                                                                   string accountIdOrName,
                                                                   DeploymentEnvironmentId environmentId,
                                                                   DeploymentEnvironmentId parentEnvironmentId,
                                                                   IActionAndTargetScopedVariables variableDictionary,
                                                                   TenantTags tenantTags,
                                                                   CancellationToken cancellationToken,
                                                                   ITaskLog taskLog = null)
    {
        var resolvedAccount = await ResolveAccount(accountsReadModel, accountIdOrName, variableDictionary, cancellationToken);
        // Logs the resolved account's Id, which can differ from the input when a name or a
        // variable was given.
        taskLog?.Verbose($"Using account ID '{resolvedAccount.Id}'");
        // Any scope violation throws here, so the account is returned only when it is valid for
        // the environment and tenants.
        ValidateScope(accountIdOrName, environmentId, parentEnvironmentId, tenantTags, resolvedAccount);
        return resolvedAccount;
    }

    /// <summary>
    /// Tries a direct id or name match first. If nothing is found, it treats the input as a
    /// variable name and looks up the variable's value. For example, if "AccountVar" matches no
    /// account but its variable value names an account, that account is returned.
    /// </summary>
    static async Task<AccountReadModel> ResolveAccount(
        IAccountsReadModel accountsReadModel,
        string accountIdOrName,
        IActionAndTargetScopedVariables variableDictionary,
        CancellationToken cancellationToken)
    {
        // Each later lookup runs only when the earlier one returned null, so a direct match always
        // wins over a variable.
        var existingAccount = await accountsReadModel.GetAccountByIdOrName(accountIdOrName, cancellationToken)
                              ?? await accountsReadModel.GetAccountFromVariables(accountIdOrName, variableDictionary, cancellationToken);

        // A null here means the direct lookup and the variable lookup both found nothing.
        if (existingAccount is null)
        {
            throw new ControlledFailureException($"An account identified by {accountIdOrName} could not be located.");
        }

        return existingAccount;
    }

    /// <summary>
    /// Throws ControlledFailureException when the account is out of scope and returns otherwise.
    /// The environment check runs before the tenant check.
    /// </summary>
    static void ValidateScope(
        string accountIdOrName,
        DeploymentEnvironmentId environmentId,
        DeploymentEnvironmentId parentEnvironmentId,
        TenantTags tenantTags,
        AccountReadModel existingAccount)
    {
        // A null environment skips both the environment check and the tenant check.
        if (environmentId == null)
        {
            return;
        }

        // An account with no environments passes. Otherwise it needs either the target environment
        // or its parent. For example, with account environments {A, B}, deploying to C with parent
        // B passes, while deploying to C with parent D throws.
        if (existingAccount.EnvironmentIds.Any() && existingAccount.EnvironmentIds.All(e => e != environmentId && e != parentEnvironmentId))
        {
            throw new ControlledFailureException($"The {accountIdOrName} account does not belong to this environment and this project cannot be deployed. Either add the account to the environment or resolve a different account.");
        }

        // The validator is built from the command's tenant tags and checks them against the
        // account's tags, tenant ids and tenanted deployment mode.
        var tenantTagsScopingValidator = new TenantTagsScopingValidator(tenantTags);
        var (isScopedCorrectly, failureReasons) = tenantTagsScopingValidator.IsAvailableToTenant(
            existingAccount.TenantTags,
            existingAccount.TenantIds,
            existingAccount.TenantedDeploymentMode,
            existingAccount.Name,
            existingAccount.Id
        );
        if (isScopedCorrectly)
        {
            return;
        }

        // Only the first failure reason is reported. If the validator gave no reasons, a generic
        // message naming the account id is used.
        throw new ControlledFailureException(failureReasons.Count > 0 ? failureReasons[0] : $"Account {existingAccount.Id} failed tenant scoping validation.");
    }

    /// <summary>
    /// Treats the input as a variable name. A missing or empty value returns null, so
    /// ResolveAccount can throw its own not-located error.
    /// </summary>
    static async Task<AccountReadModel> GetAccountFromVariables(this IAccountsReadModel accountsReadModel,
                                                                string accountIdOrName,
                                                                IActionAndTargetScopedVariables variableDictionary,
                                                                CancellationToken cancellationToken)
    {
        // The variable's value is resolved with the same space-then-platform lookup, so it may be
        // either an id or a name.
        var accountId = variableDictionary.Get(accountIdOrName, null);
        if (string.IsNullOrEmpty(accountId))
        {
            return null;
        }

        return await accountsReadModel.GetAccountByIdOrName(accountId, cancellationToken);
    }

    /// <summary>
    /// Looks in the space only, with no platform lookup and no variable lookup, and throws when
    /// nothing matches.
    /// </summary>
    public static async Task<AccountReadModel> OldGetAccountByIdOrNameWithoutPlatformHubFallback(this IAccountsReadModel accountsReadModel,
                                                                                                 string accountIdOrName,
                                                                                                 ITaskLog taskLog,
                                                                                                 CancellationToken cancellationToken)
    {
        var account = await accountsReadModel.GetSpaceAccountOrNullByIdOrName(accountIdOrName, cancellationToken);

        if (account == null)
        {
            throw new ControlledFailureException($"An account identified by {accountIdOrName} could not be located.");
        }

        // Logs the input string rather than the resolved account's Id, so a name given here
        // appears in the log as that name.
        taskLog.Verbose($"Using account ID '{accountIdOrName}'");

        return account;
    }

    /// <summary>
    /// Returns null instead of throwing, which lets callers chain further fallbacks.
    /// </summary>
    static async Task<AccountReadModel> GetAccountByIdOrName(this IAccountsReadModel accountsReadModel,
                                                             string accountIdOrName,
                                                             CancellationToken cancellationToken)
    {
        // The space lookup accepts an id or a name, and the platform lookup runs only when the
        // space has no match, and only by id.
        var account = await accountsReadModel.GetSpaceAccountOrNullByIdOrName(accountIdOrName, cancellationToken)
            ?? await accountsReadModel.GetPlatformAccountOrNullById(accountIdOrName, cancellationToken);

        return account;
    }
}
