/*
 * Resolves an account reference into a space account plus a read model, then checks that the
 * account may be used in the given environment and for the tenant. The reference is tried as an ID
 * and then as a name, first in the space account store and then in the platform hub store. If all
 * of these fail, it is treated as a variable name, resolved through the variable dictionary, and
 * the same four lookups run again. All store access happens inside one unit of work opened by the
 * executor. A constructor flag chooses which tenant scoping validator checks tenant availability.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Accounts.PlatformHub;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Persistence;
using CalvaDor.ExecutionsV2.AntiCorruptionLayer.Mappers;
using CalvaDor.ExecutionsV2.Model.Accounts;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using Octopus.Shared;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Accounts;

public class ValidatingAccountRetriever : IValidatingAccountRetriever
{
    readonly IUnitOfWorkExecutor executor;
    /// <summary>
    /// Set once at construction, it selects the frozen or the current tenant scoping validator for
    /// every call on this instance.
    /// </summary>
    readonly bool useFrozenTenantScopingValidator;

    /// <summary>
    /// Reads IsEnabled once here, so a later change to the toggle does not affect an instance that
    /// already exists.
    /// </summary>
    public ValidatingAccountRetriever(IUnitOfWorkExecutor executor,
        UseFrozenVariableContributionClassesFeatureToggle useFrozenVariableContributionClassesFeatureToggle) : this(
        executor, useFrozenVariableContributionClassesFeatureToggle.IsEnabled)
    {
    }

    public ValidatingAccountRetriever(IUnitOfWorkExecutor executor, bool useFrozenTenantScopingValidator)
    {
        this.executor = executor;
        this.useFrozenTenantScopingValidator = useFrozenTenantScopingValidator;
    }

    public async Task<SpaceAccount?> GetAndValidateScope(string accountId,
        DeploymentEnvironmentId environmentId,
        DeploymentEnvironmentId parentEnvironmentId,
        IActionAndTargetScopedVariables variableDictionary,
        CancellationToken ctx,
        ITaskLog? logger = null)
    {
        // Discards the read model and returns only the account; exceptions from the full method
        // propagate unchanged.
        return (await GetWithReadModelAndValidateScope(accountId, environmentId, parentEnvironmentId, variableDictionary, ctx, logger)).Item1;
    }

    public async Task<(SpaceAccount?, AccountReadModel?)> GetWithReadModelAndValidateScope(
        string accountId,
        DeploymentEnvironmentId environmentId,
        DeploymentEnvironmentId parentEnvironmentId,
        IActionAndTargetScopedVariables variableDictionary,
        CancellationToken ctx,
        ITaskLog? logger = null)
    {
        // The executor supplies the three stores and the cancellation token that the lambda uses
        // for every query.
        return await executor.Execute(async (IDocumentStore<SpaceAccount, string> accountDocumentStore,
                IDocumentStore<Core.Model.Tenants.Tenant, string> tenantDocumentStore,
                IReadOnlyDocumentStore<PlatformHubAccount, string> platformHubAccountDocumentStore,
                CancellationToken cancellationToken) =>
            {
                // Stays null unless a platform hub lookup succeeds; otherwise it is built from the
                // space account at the end.
                AccountReadModel? accountReadModel = null;

                // account may be specified by ID directly
                var account = await accountDocumentStore.GetOrNullAsync(accountId, cancellationToken);

                // Try getting it by name
                account = account ?? await accountDocumentStore.Query().Where(n => n.Name == accountId).FirstOrDefaultAsync(cancellationToken);

                // Platform hub accounts are consulted only when neither ID nor name matched a
                // space account, so a space account wins when both exist.
                if (account is null)
                {
                    (account, accountReadModel) = await TryGettingPlatformHubAccount(accountId) ?? (null, null);
                }

                // account may be specified as a variable
                if (account is null)
                {
                    // Overwrites accountId with the variable's value, so later lookups and error
                    // messages use the resolved value. For example, a reference "MyAccountVar"
                    // whose value is "Accounts-1" is then looked up as "Accounts-1".
                    accountId = variableDictionary.Get(accountId);

                    // Try getting it by ID directly (because it's now been specified as a variable)
                    account = await accountDocumentStore.GetOrNullAsync(accountId, cancellationToken);

                    // Try getting it by name
                    account ??= await accountDocumentStore.Query().Where(n => n.Name == accountId).FirstOrDefaultAsync(cancellationToken);

                    if (account is null)
                    {
                        (account, accountReadModel) = await TryGettingPlatformHubAccount(accountId) ?? (null, null);
                    }
                }

                // Reached only after all eight lookups have failed: ID and name, in both stores,
                // for both the raw and the variable-resolved reference.
                if (account is null)
                    throw new ControlledFailureException($"An account identified by {accountId} could not be located.");

                logger?.Verbose($"Using account ID '{account.Id}'");

                // When no environment is given, both the environment check and the tenant check
                // are skipped.
                if (environmentId is not null)
                {
                    // An account with no environment IDs is unrestricted; otherwise it must list
                    // the target environment or its parent. For example, an account scoped to
                    // {Env-1} passes a deployment to Env-2 whose parent is Env-1, but fails if the
                    // parent is Env-3.
                    if (account.EnvironmentIds.Any() && account.EnvironmentIds.All(e => e != environmentId && e != parentEnvironmentId))
                    {
                        throw new ControlledFailureException($"The {accountId} account does not belong to this environment and this project cannot be deployed. Either add the account to the environment or resolve a different account.");
                    }

                    // Runs only after the environment check passes; the account's name and ID are
                    // passed alongside the account itself.
                    var (isValid, messages) = await CreateTenantScopingValidator(tenantDocumentStore)
                        .IsAvailableToTenant(account, variableDictionary, account.Name, account!.Id, cancellationToken);

                    if (!isValid)
                    {
                        // Only the first validation message is reported in the failure.
                        throw new ControlledFailureException(messages.FirstOrDefault()!);
                    }
                }

                // If we used the shared account table then produce a read model in the same way as we would for a platform hub account.
                accountReadModel ??= MapFromAccountToAccountReadModel.Map(account);

                // Returns the account paired with the read model from whichever store matched.
                return (account, accountReadModel);

                // Captures the platform hub store and the unit of work's cancellation token. It
                // returns null when neither ID nor name matches, and the callers turn that into
                // (null, null).
                async Task<(SpaceAccount, AccountReadModel)?> TryGettingPlatformHubAccount(string platformHubAccountId)
                {
                    // Queries through this store run with all permissions, so a caller without
                    // platform hub view rights can still resolve the account.
                    var unrestrictedPlatformHubAccountDocumentStore = platformHubAccountDocumentStore
                        .AsUserWithAllPermissions("Process template consumers don't require PlatformHubView");
                    var platformHubAccount = await unrestrictedPlatformHubAccountDocumentStore.GetOrNullAsync(platformHubAccountId, cancellationToken);

                    // Also check by Name
                    platformHubAccount ??= await unrestrictedPlatformHubAccountDocumentStore.Query()
                        .Where(n => n.Name == platformHubAccountId)
                        .FirstOrDefaultAsync(cancellationToken);

                    if (platformHubAccount is null)
                    {
                        return null;
                    }

                    var platformHubAccountReadModel = MapFromPlatformHubAccountToAccountReadModel.Map(platformHubAccount);
                    // The read model is mapped from the platform hub account, and the returned
                    // account is its ToAccount conversion, so both halves describe the same
                    // record.
                    return (platformHubAccount.ToAccount(), platformHubAccountReadModel);
                }
            },
            ctx,
            nameof(GetWithReadModelAndValidateScope)
        );
    }

    /// <summary>
    /// Builds a new validator on each call, over the tenant store of the current unit of work.
    /// </summary>
    ITenantScopingValidator CreateTenantScopingValidator(IDocumentStore<Core.Model.Tenants.Tenant, string> tenantDocumentStore)
    {
        if (useFrozenTenantScopingValidator)
        {
            return new FROZEN_TenantScopingValidator(tenantDocumentStore);
        }

        return new TenantScopingValidator(tenantDocumentStore);
    }
}
