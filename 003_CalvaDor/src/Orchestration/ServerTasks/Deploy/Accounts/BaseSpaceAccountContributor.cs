/*
 * Shared base for contributors that resolve a space account and place an OIDC token in the
 * variables. Subclasses receive a unit-of-work executor, a step-package input processor and an
 * OIDC token generator through the constructor. Get looks an account up by id or name inside a
 * unit of work. IsOidcAccount checks the type of the account's details, and AddIdTokenVariable
 * writes a JWT into a variable collection.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Authentication;
using Octopus.Core.Extensions;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Accounts;
using Octopus.Core.Model.Accounts.Spaces;
using Octopus.Core.Persistence;
using Octopus.Core.StepPackages;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Variables;
using Octopus.Shared;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Accounts
{
    public abstract class BaseSpaceAccountContributor
{
    protected BaseSpaceAccountContributor(IUnitOfWorkExecutor executor, IStepPackageInputProcessor stepPackageInputProcessor, IOidcTokenGenerator oidcTokenGenerator)
    {
        Executor = executor;
        StepPackageInputProcessor = stepPackageInputProcessor;
        OidcTokenGenerator = oidcTokenGenerator;
    }

    protected static bool IsOidcAccount(Account account)
    {
        // A null account or null details yields false rather than throwing.
        return account?.Details is IOpenIdConnectAccountDetails;
    }

    protected async Task<SpaceAccount> Get(string accountId, ILog logger, CancellationToken cancellationToken)
    {
        // Tries the value as a document id first, and only on a miss queries by exact name, taking
        // the first match. Both lookups run inside the same executor call.
        var account = await Executor.Execute<IDocumentStore<SpaceAccount, string>, SpaceAccount>(
                           async (accountDocumentStore, ct) => (await accountDocumentStore.GetOrNullAsync(accountId, ct))
                               ?? await accountDocumentStore.Query().Where(n => n.Name == accountId).FirstOrDefaultAsync(ct),
                           cancellationToken,
                           nameof(Get));

        if (account == null)
        {
            // A value matching neither an id nor a name ends the task with a controlled failure
            // instead of returning null.
            throw new ControlledFailureException($"An account identified by {accountId} could not be located.");
        }

        logger.Verbose("Using account ID '" + account.Id + "'");

        return account;
    }

    protected IUnitOfWorkExecutor Executor { get; }
    protected IStepPackageInputProcessor StepPackageInputProcessor { get; }
    protected IOidcTokenGenerator OidcTokenGenerator { get; }

    protected static void AddIdTokenVariable(VariableCollection variables, string oidcTokenJwt)
    {
        // AddOrReplace means a second call overwrites the earlier token under the same fixed
        // variable name.
        variables.AddOrReplace(new VariableDeclaration("Octopus.OpenIdConnect.Jwt", new PropertyValue(oidcTokenJwt, true)));
    }
}
}
