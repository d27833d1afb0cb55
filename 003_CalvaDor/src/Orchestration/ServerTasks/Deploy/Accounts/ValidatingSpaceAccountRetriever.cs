/*
 * Looks up a space account for a deployment step by ID, by name, or through a variable holding
 * either. It then checks that the account may be used in the target environment and tenant
 * context. The lookup and the checks run inside one unit-of-work call, which supplies both the
 * account and tenant document stores. A missing account, an account outside the environment scope,
 * or one rejected by tenant scoping each surfaces as a ControlledFailureException.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Tenants;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Model.Tenants;
using Octopus.Core.Persistence;
using Octopus.Core.Spaces;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using CalvaDor.MessageContracts.Features.DeploymentEnvironments;
using Octopus.Shared;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Accounts;

public class ValidatingSpaceAccountRetriever : IValidatingSpaceAccountRetriever
{
    private readonly IUnitOfWorkExecutor executor;

    public ValidatingSpaceAccountRetriever(IUnitOfWorkExecutor executor)
    {
        this.executor = executor;
    }

    /// <summary>
    /// Returns the account only when it passes both checks; an account scoped to the parent
    /// environment counts as a match, as does one scoped to the environment itself.
    /// </summary>
    public async Task<SpaceAccount> GetByIdOrNameAndValidateScope(
        string accountIdOrName,
        DeploymentEnvironmentId environmentId,
        DeploymentEnvironmentId parentEnvironmentId,
        IActionAndTargetScopedVariables variableDictionary,
        ITaskLog taskLog,
        CancellationToken ctx)
    {
        return await executor.Execute<IReadOnlyDocumentStore<SpaceAccount, string>, IReadOnlyDocumentStore<Tenant, string>, SpaceAccount>(async (accountDocumentStore, tenantDocumentStore, cancellationToken) =>
        {
            var account = await GetAccount(accountIdOrName, variableDictionary, accountDocumentStore, cancellationToken);
            // The log may be null; in that case the null-conditional skips the verbose line.
            taskLog?.Verbose($"Using account ID '{account.Id}'");

            await ValidateAccountIsAvailableInThisContext(account, environmentId, parentEnvironmentId, variableDictionary, tenantDocumentStore, cancellationToken);

            return account;
        }, ctx, nameof(GetByIdOrNameAndValidateScope));
    }

    static async Task<SpaceAccount> GetAccount(string accountIdOrName,
        IActionAndTargetScopedVariables variableDictionary,
        IReadOnlyDocumentStore<SpaceAccount, string> accountDocumentStore,
        CancellationToken cancellationToken)
    {
        // Tries the key as a document ID first, then falls back to the first account whose name
        // equals it.
        async Task<SpaceAccount> GetById(string idOrName) =>
            // IDs and names are unique per space, so we know we will only pull the correct thing back.
            await accountDocumentStore.GetOrNullAsync(idOrName, cancellationToken) ??
            await accountDocumentStore.Query().FirstOrDefaultAsync(n => n.Name == idOrName, cancellationToken);

        var account = await GetById(accountIdOrName);

        // If we didn't find the account by the name or ID and the idOrName is a variable, attempt pulling the account using the variable value
        if (account is null)
        {
            // For example, if accountIdOrName is a variable name whose value is an account ID,
            // this second lookup finds the account by that ID.
            var variableValue = variableDictionary.Get(accountIdOrName);

            // Skips the retry when the variable is unset or empty, or when it resolves to the same
            // text that was already tried.
            if (!string.IsNullOrEmpty(variableValue) && variableValue != accountIdOrName)
                account = await GetById(variableValue);
        }

        return account ?? throw new ControlledFailureException($"An account identified by {accountIdOrName} could not be located.");
    }

    static async Task ValidateAccountIsAvailableInThisContext(SpaceAccount account,
        DeploymentEnvironmentId environmentId,
        DeploymentEnvironmentId parentEnvironmentId,
        IActionAndTargetScopedVariables variableDictionary,
        IReadOnlyDocumentStore<Tenant, string> tenantDocumentStore,
        CancellationToken cancellationToken)
    {
        // An account with no environment IDs is unrestricted; otherwise at least one listed ID
        // must equal the environment or its parent. For example, IDs [A, B] with environment C and
        // parent B passes, while parent D fails.
        if (account.EnvironmentIds.Any() && account.EnvironmentIds.All(e => e != environmentId && e != parentEnvironmentId))
        {
            throw new ControlledFailureException($"The account {account.Name} ({account.Id}) does not belong to this environment and this project cannot be deployed. Either add the account to the environment or resolve a different account.");
        }

        // Tenant scoping is checked by a validator built over the tenant store from the same unit
        // of work.
        var (isValid, errors) = await ((ITenantScopingValidator)new TenantScopingValidator(tenantDocumentStore))
            .IsAvailableToTenant(account, variableDictionary, account.Name, account.Id, cancellationToken);
        if (!isValid)
            throw new ControlledFailureException(errors.FirstOrDefault() ?? "Account is not valid in this context");
    }
}
