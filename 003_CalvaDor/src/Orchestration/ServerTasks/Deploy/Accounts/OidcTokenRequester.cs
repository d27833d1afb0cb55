/*
 * Turns OIDC token requests into results by resolving each account context and generating a token
 * for it. Requests are handled one at a time in list order, each inside its own unit-of-work call.
 * A context that resolves to null gives a result holding only its key. A failed generation gives a
 * warning result, and a success gives the token plus details for verbose logging.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Authentication;
using Octopus.Core.Infrastructure.UnitsOfWork;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Accounts;

public class OidcTokenRequester : IOidcTokenRequester
{
    public OidcTokenRequester(IUnitOfWorkExecutor executor, IOidcTokenGenerator oidcTokenGenerator)
    {
        Executor = executor;
        OidcTokenGenerator = oidcTokenGenerator;
    }

    IUnitOfWorkExecutor Executor { get; }
    IOidcTokenGenerator OidcTokenGenerator { get; }

    public async Task<IReadOnlyList<OidcTokenRequestResult>> GetOidcTokenRequestResults(IReadOnlyList<OidcTokenRequest> tokenRequests, CancellationToken cancellationToken)
    {
        // Capacity is preset to the request count, and exactly one result is added per request in
        // order, so index i of the output matches request i.
        var results = new List<OidcTokenRequestResult>(tokenRequests.Count);

        foreach (var tokenRequest in tokenRequests)
        {
            // Awaited inside the loop, so the requests run sequentially rather than concurrently.
            var result = await GetOidcTokenRequestResult(tokenRequest, cancellationToken);
            results.Add(result);
        }

        return results;
    }

    public async Task<OidcTokenRequestResult> GetOidcTokenRequestResult(OidcTokenRequest tokenRequest, CancellationToken cancellationToken)
    {
        return await Executor.Execute<IExecutionOpenIdConnectContextResolver, OidcTokenRequestResult>(
            async (contextResolver, ctx) =>
            {
                var openIdConnectContext = await contextResolver.Resolve(tokenRequest.AccountOidcContext, ctx);
                if (openIdConnectContext is null)
                    return new OidcTokenRequestResult { Key = tokenRequest.Key };

                var oidcTokenGenerationResult = OidcTokenGenerator.GenerateOidcToken(openIdConnectContext);
                if (oidcTokenGenerationResult.IsSuccess)
                {
                    // The details to log are derived from the generated token itself.
                    var details = OpenIdTokenLogger.GetOpenIdConnectTokenDetailsToLog(oidcTokenGenerationResult.Value.Token);
                    return OidcTokenRequestResult.TokenWithDetails(tokenRequest, oidcTokenGenerationResult.Value.Token, details);
                }

                var account = openIdConnectContext.Account;
                // The warning names the account and includes the generator's error string.
                return OidcTokenRequestResult.NoneWithWarning(tokenRequest,
                    $"Unable to generate OIDC token for account {account.Name}, token generation failed with {oidcTokenGenerationResult.ErrorString} ");
            },
            cancellationToken,
            nameof(GetOidcTokenRequestResult));
    }
}
