/*
 * A variant of the OpenID Connect context that carries a feed and that feed's OIDC authentication
 * details.
 */
using Octopus.Core.Model.Feeds;
using Octopus.Core.Packages;

namespace Octopus.Core.Authentication;

public interface IFeedOpenIdConnectContext : IOpenIdConnectContext
{
    public IFeed Feed { get; }
    public IOidcFeedAuthenticationDetails OidcFeedDetails { get; }
}
