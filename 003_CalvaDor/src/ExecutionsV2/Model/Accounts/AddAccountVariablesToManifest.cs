/*
 * Resolves the accounts a step should use and merges their variables into the target manifest. An
 * account named through a step variable takes priority, and only then are the endpoint's account
 * IDs used. Each resolved account is checked in turn for template origin, environment and tenant
 * scope. Its sensitive values are then registered with the task log before its variables extend
 * the manifest. The result reports whether any of the resolved accounts is OIDC, so a token can be
 * obtained afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Model.Exceptions;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.ActionHandlers;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using CalvaDor.Orchestration.ServerTasks;
using CalvaDor.Orchestration.ServerTasks.Deploy;
using Octopus.Shared;
using Octopus.Variables;

namespace CalvaDor.ExecutionsV2.Model.Accounts;

public static class AddAccountVariablesToManifest
{
    public static async Task<AddAccountVariablesResult> Add(
        IAccountsReadModel accountsReadModel,
        ExecutionsEndpoint endpoint,
        IActionHandler actionHandler,
        TargetManifest targetManifest,
        ActionCommand command,
        IActionAndTargetScopedVariables variableDictionary,
        Extensibility.HostServices.Diagnostics.ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        var accounts = new List<AccountReadModel>();

        // When this returns a value, exactly one account is used and the endpoint's accounts are
        // ignored.
        var accountIdFromStep = GetAccountIdOrNameOrVariableFromActionIfThereIsOne(actionHandler, targetManifest);
        if (accountIdFromStep != null)
        {
            accounts.Add(await ResolveAccountSpecifiedOnAction(accountsReadModel, accountIdFromStep, variableDictionary, cancellationToken));
        }
        else
        {
            // This can yield zero, one or several IDs; zero leaves the manifest unchanged and
            // raises no error.
            var accountIdFromEndpoint = GetAccountIdsFromTarget(endpoint, taskLog);
            foreach (var id in accountIdFromEndpoint)
            {
                accounts.Add(await ResolveAccountSpecifiedOnTarget(accountsReadModel, id, cancellationToken));
            }
        }

        // Computed once, because it only feeds the Platform Hub check for every account.
        var actionIsFromProcessOrProjectTemplate = command.Action.IsFromProcessTemplate || variableDictionary.IsFromProjectTemplate();
        foreach (var account in accounts)
        {
            taskLog.Verbose("Using account ID '" + account.Id + "'");

            // Any account failing scope throws here, aborting before its variables reach the
            // manifest; accounts earlier in the list have already been merged.
            ThrowIfAccountCantBeUsedInScope(
                account,
                command.Deployment.EnvironmentId,
                command.ParentEnvironmentId,
                command.GetTenantTags(),
                actionIsFromProcessOrProjectTemplate);

            var accountVariables = account.ContributedVariables.GetOrThrow();
            // Sensitive values are registered with the log before the variables enter the
            // manifest.
            taskLog.WithSensitiveValues(accountVariables.GetSensitiveValues());
            targetManifest.VariableCollection.Extend(accountVariables);
        }

        var oidcTokenStillRequired = accounts.Any(a => a.IsOidc);
        return new AddAccountVariablesResult(accounts, OidcTokenStillRequired: oidcTokenStillRequired);
    }

    /// <summary>
    /// Reads the manifest variable whose name the handler supplies; its value may be an account ID,
    /// a name or a variable name, resolved later. Handlers without accounts, or an empty value,
    /// give null.
    /// </summary>
    static string? GetAccountIdOrNameOrVariableFromActionIfThereIsOne(IActionHandler handler, TargetManifest targetManifest)
    {
        if (handler is IActionHandlerWithAccount actionHandler)
        {
            var accountId = actionHandler.StepBasedVariableNameForAccountIds;
            var accountIdFromVariables = targetManifest.VariableCollection.ToDictionary().Get(accountId);
            if (!string.IsNullOrEmpty(accountIdFromVariables)) return accountIdFromVariables;
        }

        return null;
    }

    /// <summary>
    /// Step package endpoints contribute every listed ID, other endpoints at most one, and a null
    /// endpoint gives an empty list.
    /// </summary>
    static List<string> GetAccountIdsFromTarget(ExecutionsEndpoint endpoint, Extensibility.HostServices.Diagnostics.ITaskLog taskLog)
    {
        var result = new List<string>();

        if (endpoint is ExecutionsStepPackageEndpoint stepPackageEndpoint)
        {
            // Step package endpoints can contain multiple account IDs.
            result.AddRange(stepPackageEndpoint.AccountIds);
        }
        else if (endpoint?.TryGetAccountId(out var accountId) == true)
        {
            // Regular endpoints have at most one account ID.
            result.Add(accountId!);
        }

        if (result.Count == 0)
            taskLog.Verbose("An account identifier was not found. This can occur if a step is configured to use an instance role on a worker, or when the role(s) of the step are scoped to deployment targets that are not compatible with the given step type.");

        return result;
    }

    /// <summary>
    /// Tries the value as a space account ID or name, then follows it as a chain of variable names,
    /// checking space and platform accounts at each step. Example: 'A' is not an account, variable
    /// A is 'B', and B is 'Accounts-1'; the second pass finds Accounts-1.
    /// </summary>
    public static async Task<AccountReadModel> ResolveAccountSpecifiedOnAction(IAccountsReadModel accountsReadModel, string accountIdOrNameOrVariable, IActionAndTargetScopedVariables variableDictionary, CancellationToken cancellationToken)
    {
        var account = await accountsReadModel.GetSpaceAccountOrNullByIdOrName(accountIdOrNameOrVariable, cancellationToken);
        if (account != null) return account;

        var seenValues = new HashSet<string>();
        var depth = 0;
        var currentValue = accountIdOrNameOrVariable;
        // At most ten values are tried; a longer chain ends in the not-located failure, not the
        // loop error.
        while (depth++ < 10)
        {
            account = await accountsReadModel.GetSpaceAccountOrNullByIdOrName(currentValue, cancellationToken)
                      ?? await accountsReadModel.GetPlatformAccountOrNullById(currentValue, cancellationToken);
            if (account != null) return account;

            // A missing or empty variable ends the chain, and the not-located failure follows.
            var nextValue = variableDictionary.Get(currentValue);
            if (!string.IsNullOrEmpty(nextValue))
            {
                currentValue = nextValue;
                // The original value is not in the set, so for A to B to A the error comes on the
                // third pass, when B repeats.
                if (!seenValues.Add(currentValue))
                    throw new DomainException("Attempted to resolve a variable that results in a self referencing loop");
            }
            else
            {
                break;
            }
        }

        throw new ControlledFailureException("An account identified by " + accountIdOrNameOrVariable + " could not be located.");
    }

    /// <summary>
    /// Endpoint IDs are looked up only as space account IDs, with no name, platform or variable
    /// fallback.
    /// </summary>
    private static async Task<AccountReadModel> ResolveAccountSpecifiedOnTarget(IAccountsReadModel accountsReadModel, string accountId, CancellationToken cancellationToken)
    {
        return await accountsReadModel.GetSpaceAccountOrNullById(accountId, cancellationToken) ??
               throw new ControlledFailureException("An account identified by " + accountId + " could not be located.");
    }

    /// <summary>
    /// Applies three checks in order, throwing a controlled failure at the first that fails: the
    /// Platform Hub template rule, environment scope and tenant scope.
    /// </summary>
    internal static void ThrowIfAccountCantBeUsedInScope(
        AccountReadModel account,
        DeploymentEnvironmentId environmentId,
        DeploymentEnvironmentId parentEnvironmentId,
        TenantTags tenantTags,
        bool actionIsFromProcessOrProjectTemplate)
    {
        if (account.IsPlatformHubAccount && !actionIsFromProcessOrProjectTemplate)
        {
            throw new ControlledFailureException(
                $"The Platform Hub account '{account.Name}' ({account.Id}) can only be used by steps contributed by process or project templates.");
        }

        // An empty list means any environment is allowed. Otherwise the deployment environment or
        // its parent must be listed. Example: with [Env-1], a deployment to Env-2 whose parent is
        // Env-1 passes.
        if (account.EnvironmentIds.Any() && account.EnvironmentIds.All(e => e != environmentId && e != parentEnvironmentId))
        {
            throw new ControlledFailureException(
                $"The {account.Name} ({account.Id}) account does not belong to this environment and this project cannot be deployed. Either add the account to the environment or resolve a different account.");
        }

        // Platform Hub accounts skip the tenant-tag check.
        if (account.IsPlatformHubAccount) return;

        var result = new TenantTagsScopingValidator(tenantTags).IsAvailableToTenant(
            account.TenantTags,
            account.TenantIds,
            account.TenantedDeploymentMode,
            account.Name,
            account.Id);

        if (!result.IsValid)
        {
            // Only the first ineligibility reason is reported, with a generic message if none is
            // given.
            throw new ControlledFailureException(result.ReasonsForIneligibility.FirstOrDefault() ?? "Account " + account.Id + " failed tenant scoping validation.");
        }
    }
}
