/*
 * Creates the feed-specific OpenID Connect context for a given feed.
 */
using Octopus.Core.Model.Feeds;

namespace Octopus.Core.Authentication;

public interface IFeedOidcContextProvider
{
    FeedOpenIdConnectContext CreateContext(Feed feed);
}
