/*
 * Extends the OpenID Connect context with an account and that account's OpenID Connect details.
 */
using Octopus.Core.Model.Accounts;
using CalvaDor.Extensibility.Sashimi.Server.Contracts.Accounts;

namespace Octopus.Core.Authentication;

public interface IAccountOpenIdConnectContext : IOpenIdConnectContext
{
    public IAmAnAccount Account { get; }
    public IOpenIdConnectAccountDetails OidcAccountDetails { get; }
}
