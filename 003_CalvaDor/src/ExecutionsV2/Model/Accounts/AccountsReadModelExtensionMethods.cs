/*
 * Resolves the accounts a step needs and merges their variables into the target manifest.
 * AddAccountVariablesToManifest gets candidate IDs from GetAccountIds and resolves each one
 * through GetAndValidateScope. Lookup tries space accounts first, then platform hub accounts, then
 * treats the input as a variable name holding an ID. Each account's environment and tenant scoping
 * is checked, its sensitive values are registered with the task log, and its variables extend the
 * manifest. Lookup failures and scope violations throw ControlledFailureException.
 * GetAccountByIdOrNameWithoutPlatformHubFallback is a separate path that searches only space
 * accounts.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Model.Accounts.PlatformHub;
using Octopus.Core.Model.Accounts.Spaces;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using Octopus.Variables;
using Octopus.Variables.Special;
using Octopus.Shared;
using ILog = Octopus.Diagnostics.ILog;

namespace CalvaDor.ExecutionsV2.Model.Accounts;

public static class AccountsReadModelExtensionMethods
{
    /// <summary>
    /// Returns every resolved account, with OidcTokenStillRequired set when any of them is OIDC. If
    /// no IDs are found, the result has no accounts and the flag stays false. targetManifest must
    /// be non-null whenever the handler is IActionHandlerWithAccount or an account ID is found.
    /// </summary>
    public static async Task<AddAccountVariablesResult> AddAccountVariablesToManifest(
        this IAccountsReadModel accountsReadModel,
        ExecutionsEndpoint endpoint,
        IActionHandler handler,
        TargetManifest? targetManifest,
        ActionCommand command,
        IActionAndTargetScopedVariables variableDictionary,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        var accountIdsToFetch = GetAccountIds(endpoint, handler, targetManifest, taskLog);

        var oidcTokenRequired = false;
        var accounts = new List<AccountReadModel>();

        foreach (var accountId in accountIdsToFetch)
        {
            var account = await accountsReadModel.GetAndValidateScope(accountId,
                command.Deployment.EnvironmentId,
                command.ParentEnvironmentId,
                variableDictionary,
                command.GetTenantTags(),
                cancellationToken,
                taskLog);

            // Throws if contributing this account's variables failed. The loop then stops before
            // any of this account's values reach the log or the manifest.
            var accountVariables = account.ContributedVariables.GetOrThrow();

            if (account.IsOidc)
            {
                oidcTokenRequired = true;
            }

            // The sensitive values are registered with the task log before the variables join the
            // manifest, so later output through this log can mask them.
            taskLog.WithSensitiveValues(accountVariables.GetSensitiveValues());
            targetManifest!.VariableCollection.Extend(accountVariables);
            accounts.Add(account);
        }

        return new AddAccountVariablesResult(accounts, false) { OidcTokenStillRequired = oidcTokenRequired };
    }

    /// <summary>
    /// Picks account IDs in priority order. Example: a handler implementing
    /// IActionHandlerWithAccount whose step variable holds "Accounts-1" yields ["Accounts-1"], and
    /// the endpoint is not consulted at all.
    /// </summary>
    private static List<string> GetAccountIds(
        ExecutionsEndpoint endpoint,
        IActionHandler handler,
        TargetManifest? targetManifest,
        ITaskLog taskLog)
    {
        var accountIds = new List<string>();

        if (handler is IActionHandlerWithAccount accountOverridingHandler)
        {
            var variableName = accountOverridingHandler.StepBasedVariableNameForAccountIds;
            var accountId = targetManifest!.VariableCollection.ToDictionary().Get(variableName);
            // A missing or empty variable value falls through to the endpoint-based lookup below.
            if (!string.IsNullOrEmpty(accountId))
            {
                accountIds.Add(accountId);
                return accountIds;
            }
        }

        // Step package endpoints can carry several account IDs. Any other endpoint contributes at
        // most one, and a null endpoint contributes none because of the null-conditional call.
        if (endpoint is ExecutionsStepPackageEndpoint stepEndpoint)
        {
            accountIds.AddRange(stepEndpoint.AccountIds);
        }
        else if (endpoint?.TryGetAccountId(out var endpointAccountId) ?? false)
        {
            accountIds.Add(endpointAccountId);
        }

        // An empty list is not an error here: it is logged at verbose level and returned, so the
        // caller adds no account variables.
        if (accountIds.Count == 0)
        {
            taskLog.Verbose(
                "An account identifier was not found. This can occur if a step is configured to use an instance role on a worker, or when the role(s) of the step are scoped to deployment targets that are not compatible with the given step type.");
        }

        return accountIds;
    }

    /// <summary>
    /// Resolves the account and then validates its scope. Both steps throw
    /// ControlledFailureException on failure, and logging is skipped when taskLog is null.
    /// </summary>
    public static async Task<AccountReadModel> GetAndValidateScope(
        this IAccountsReadModel accountsReadModel,
        string accountIdOrName,
        DeploymentEnvironmentId? environmentId,
        DeploymentEnvironmentId? parentEnvironmentId,
        IActionAndTargetScopedVariables variableDictionary,
        TenantTags tenantTags,
        CancellationToken cancellationToken,
        ITaskLog? taskLog = null)
    {
        var existingAccount = await ResolveAccount(accountsReadModel, accountIdOrName, variableDictionary, cancellationToken);

        taskLog?.Verbose($"Using account ID '{existingAccount.Id}'");

        ValidateScope(accountIdOrName, environmentId, parentEnvironmentId, tenantTags, existingAccount);

        return existingAccount;
    }

    /// <summary>
    /// Looks up a space account by ID or name, then a platform hub account by ID. Only then is the
    /// input treated as a variable name. Example: the input "AzureAccount" matches no account, but
    /// the variable AzureAccount holds "Accounts-5", so Accounts-5 is looked up instead.
    /// </summary>
    private static async Task<AccountReadModel> ResolveAccount(
        IAccountsReadModel accountsReadModel,
        string accountIdOrName,
        IActionAndTargetScopedVariables variableDictionary,
        CancellationToken cancellationToken)
    {
        var account = await accountsReadModel.GetAccountByIdOrName(accountIdOrName, cancellationToken);

        // As a last ditch effort, assume we're actually dealing with an account ID variable which hasn't been resolved yet.
        account ??= await accountsReadModel.GetAccountFromVariables(accountIdOrName, variableDictionary, cancellationToken);

        if (account == null)
        {
            throw new ControlledFailureException($"An account identified by {accountIdOrName} could not be located.");
        }

        return account;
    }

    /// <summary>
    /// No check of any kind runs when environmentId is null, so neither environment nor tenant
    /// scoping is enforced then.
    /// </summary>
    private static void ValidateScope(string accountIdOrName, DeploymentEnvironmentId? environmentId, DeploymentEnvironmentId? parentEnvironmentId, TenantTags tenantTags, AccountReadModel existingAccount)
    {
        // When an environment has been specified, check that it's valid to use it with this target
        if (environmentId != null)
        {
            // An account with no environments is unrestricted. Example: an account scoped to
            // [Env-1, Env-2] passes for Env-3 with parent Env-2. It throws for Env-3 with no
            // parent.
            if (existingAccount.EnvironmentIds.Any() && existingAccount.EnvironmentIds.All(e => e != environmentId && e != parentEnvironmentId))
            {
                throw new ControlledFailureException($"The {accountIdOrName} account does not belong to this environment and this project cannot be deployed. Either add the account to the environment or resolve a different account.");
            }

            // The tenant check compares the deployment's tenant tags with the account's tenants,
            // tags and tenanted deployment mode.
            var (isAvailableToTenant, tenantValidationErrors) = new TenantTagsScopingValidator(tenantTags)
                .IsAvailableToTenant(
                    existingAccount.TenantTags,
                    existingAccount.TenantIds,
                    existingAccount.TenantedDeploymentMode,
                    existingAccount.Name,
                    existingAccount.Id);

            if (!isAvailableToTenant)
            {
                // Only the first validator error is reported. A generic message is used when the
                // validator returned none.
                throw new ControlledFailureException(tenantValidationErrors.Count > 0 ? tenantValidationErrors[0] : $"Account {existingAccount.Id} failed tenant scoping validation.");
            }
        }
    }

    /// <summary>
    /// Returns null when the variable is missing or empty, so ResolveAccount raises its not-found
    /// error. Otherwise the variable's value is looked up once, with no further variable expansion.
    /// </summary>
    private static async Task<AccountReadModel?> GetAccountFromVariables(this IAccountsReadModel accountsReadModel, string accountIdOrName, IActionAndTargetScopedVariables variableDictionary, CancellationToken cancellationToken)
    {
        var accountId = variableDictionary.Get(accountIdOrName);
        if (string.IsNullOrEmpty(accountId))
        {
            return null;
        }

        return await GetAccountByIdOrName(accountsReadModel, accountId, cancellationToken);
    }

    /// <summary>
    /// Gets an account by ID or name without falling back to platform hub accounts.
    /// </summary>
    public static async Task<AccountReadModel> GetAccountByIdOrNameWithoutPlatformHubFallback(
        this IAccountsReadModel accountsReadModel,
        string accountIdOrName,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        // Unlike ResolveAccount, this never treats the input as a variable name and applies no
        // environment or tenant scope checks.
        var account = await accountsReadModel.GetSpaceAccountOrNullByIdOrName(accountIdOrName, cancellationToken);
        if (account == null)
        {
            throw new ControlledFailureException($"An account identified by {accountIdOrName} could not be located.");
        }

        taskLog.Verbose($"Using account ID '{account.Id}'");

        return account;
    }

    /// <summary>
    /// Space accounts win over platform hub accounts. The platform hub lookup is called with the
    /// same string through a by-ID method.
    /// </summary>
    private static async Task<AccountReadModel?> GetAccountByIdOrName(this IAccountsReadModel accountsReadModel, string accountIdOrName, CancellationToken cancellationToken)
    {
        var account = await accountsReadModel.GetSpaceAccountOrNullByIdOrName(accountIdOrName, cancellationToken);
        if(account != null)
        {
            return account;
        }

        return await accountsReadModel.GetPlatformAccountOrNullById(accountIdOrName, cancellationToken);
    }

    /// <summary>
    /// The whole collection is searched by ID before any name match is tried. Example: given [{Id
    /// "X1", Name "Prod"}, {Id "Prod"}] and input "Prod", the second account is returned.
    /// </summary>
    private static AccountReadModel? TryGetAccountByIdOrName(this IReadOnlyCollection<AccountReadModel> accounts, string accountIdOrName)
    {
        return accounts.FirstOrDefault(account => account.Id == accountIdOrName)
               ?? accounts.FirstOrDefault(account => account.Name == accountIdOrName);
    }
}
