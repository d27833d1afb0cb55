/*
 * Turns OIDC token requests into results, either a whole list at once or one request alone, both
 * asynchronously and with cancellation.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Accounts;

public interface IOidcTokenRequester
{
    Task<IReadOnlyList<OidcTokenRequestResult>> GetOidcTokenRequestResults(
        IReadOnlyList<OidcTokenRequest> tokenRequests,
        CancellationToken cancellationToken);

    Task<OidcTokenRequestResult> GetOidcTokenRequestResult(OidcTokenRequest tokenRequest, CancellationToken cancellationToken);
}
