/*
 * Builds the token-request context for a package feed. It keeps the feed's OIDC details only when
 * the feed implements the OIDC authentication interface and those details are not null, and takes
 * its requested subject keys from them.
 */
using System;
using System.Collections.Generic;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Packages;

namespace Octopus.Core.Authentication;

public class FeedOpenIdConnectContext : OpenIdConnectContext, IFeedOpenIdConnectContext
{
    public FeedOpenIdConnectContext(Space space, IFeed feed)
        : base(OidcSubjectGenerator.Feed, space)
    {
        Feed = feed;
        if (feed is IOidcFeedAuthentication oidcFeed &&  oidcFeed.OidcDetails is not null)
        {
            OidcFeedDetails = oidcFeed.OidcDetails;
        }
    }

    public IFeed Feed { get; }
    public IOidcFeedAuthenticationDetails? OidcFeedDetails { get; }

    /// <summary>
    /// If the feed has no OIDC details, no subject keys are requested. The context type is always
    /// an empty string.
    /// </summary>
    public override IEnumerable<string> RequestedSubjectKeys => OidcFeedDetails?.SubjectKeys ?? Array.Empty<string>();

    public override string ContextType => string.Empty;
}
