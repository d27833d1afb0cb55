/*
 * Groups the OIDC token steps. A request can be built from accounts, from account variables, or as
 * an ID-token request from an account's OIDC context. A request's result is written back into a
 * variable collection.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.ExecutionsV2.Model.Accounts;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Variables;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Accounts;

public interface IOidcTokenContributor
{
    /// <summary>
    /// The return type is nullable, so a null result means no request was produced and callers must
    /// check for it before use.
    /// </summary>
    OidcTokenRequest? GetOidcTokenRequestForAccounts(
        IReadOnlyCollection<AccountReadModel> accounts,
        ExecutionOidcContext executionOidcContext);

    void ContributeOidcResult(
        VariableCollection variables,
        OidcTokenRequestResult result);

    /// <summary>
    /// Unlike GetOidcTokenRequestForAccounts, this reads accounts through the given read model and
    /// returns a list, which may hold several requests.
    /// </summary>
    Task<IReadOnlyList<OidcTokenRequest>> GetOidcTokenRequestsForAccountVariables(
        VariableCollection variables,
        ExecutionOidcContext executionOidcContext,
        IAccountsReadModel accountsReadModel,
        ITaskLog taskLog,
        CancellationToken cancellationToken);

    OidcTokenRequest CreateIdTokenRequest(AccountOidcContext accountOidcContext);
}
