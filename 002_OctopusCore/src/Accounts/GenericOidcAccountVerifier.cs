using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

namespace Octopus.Core.Accounts;

/// <summary>
/// Accepts every OpenID Connect account without contacting any service.
/// </summary>
internal class GenericOidcAccountVerifier : IVerifyAccount
{
    /// <summary>
    /// Dummy verification - action handlers will verify this account in a later task, closer to use
    /// </summary>
    public async Task Verify(AccountDetails account, CancellationToken cancellationToken)
    {
#pragma warning disable S1481
        // The cast throws for any other details type, so a wrong account type still fails here.
        var unusedButWarning = (GenericOidcAccountDetails)account;
#pragma warning restore S1481
        await Task.FromResult(cancellationToken);
    }
}
