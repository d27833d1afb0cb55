/*
 * Gives account-contributor subclasses three shared helpers: resolving an account inside a unit of
 * work, checking whether an account uses OpenID Connect details, and adding a JWT to a variable
 * collection as a sensitive variable. The three injected services are exposed as protected
 * properties so derived types can use them.
 */
using Octopus.Core.Model.Accounts;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Diagnostics;
using Octopus.Core.Authentication;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Environments.Accounts;
using Octopus.Core.Persistence;
using Octopus.Core.StepPackages;
using Octopus.Shared;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Accounts;

public abstract class BaseAccountContributor(
    IUnitOfWorkExecutor executor,
    IStepPackageInputProcessor stepPackageInputProcessor,
    IOidcTokenGenerator oidcTokenGenerator)
{
    protected IUnitOfWorkExecutor Executor { get; } = executor;
    protected IStepPackageInputProcessor StepPackageInputProcessor { get; } = stepPackageInputProcessor;
    protected IOidcTokenGenerator OidcTokenGenerator { get; } = oidcTokenGenerator;

    /// <summary>
    /// A null account and an account with null Details both yield false.
    /// </summary>
    protected static bool IsOidcAccount(Account? account) => account?.Details is IOpenIdConnectAccountDetails;

    protected async Task<Account> Get(string accountId, ILog logger, CancellationToken cancellationToken)
    {
        // Tries a direct ID lookup first, and only when that returns null queries for an account
        // whose Name equals the same string, so callers may pass either an ID or a name; among
        // several same-named accounts the first one the query returns wins.
        var account = await Executor.Execute<IDocumentStore<Account, string>, Account>(
            async (accountDocumentStore, ct) => await accountDocumentStore.GetOrNullAsync(accountId, ct) ??
                await accountDocumentStore.Query().Where(n => n.Name == accountId).FirstOrDefaultAsync(ct),
            cancellationToken,
            nameof(Get));
        
        // A lookup that finds nothing raises a controlled failure rather than returning null, so
        // callers can rely on a non-null account.
        if (account == null)
            throw new ControlledFailureException($"An account identified by {accountId} could not be located.");
        
        // Logs the resolved ID, which differs from the input when the match was made by name.
        logger.Verbose($"Using account ID '{account.Id}'");
        return account;
    }

    protected static void AddIdTokenVariable(VariableCollection variables, string oidcTokenJwt)
    {
        // AddOrReplace overwrites any earlier value under this name, and the value is flagged as
        // sensitive.
        variables.AddOrReplace(new VariableDeclaration("Octopus.OpenIdConnect.Jwt", new PropertyValue(oidcTokenJwt, isSensitive: true)));
    }
}
