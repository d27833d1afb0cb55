/*
 * Builds the OIDC context for a feed by loading the feed's space from the document store inside a
 * unit of work, then pairing that space with the feed.
 */
using System.Threading;
using Octopus.Core.Infrastructure.UnitsOfWork;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Model.Spaces;
using Octopus.Core.Persistence;

namespace Octopus.Core.Authentication;

public class FeedOidcContextProvider : IFeedOidcContextProvider
{
    readonly IUnitOfWorkExecutor unitOfWorkExecutor;

    public FeedOidcContextProvider(IUnitOfWorkExecutor unitOfWorkExecutor)
    {
        this.unitOfWorkExecutor = unitOfWorkExecutor;
    }

    public FeedOpenIdConnectContext CreateContext(Feed feed)
    {
        // This blocks synchronously on the async lookup and passes no cancellation.
        // GetAwaiter().GetResult() rethrows a failure from the lookup directly rather than
        // wrapping it in an AggregateException.
        var dbSpace = unitOfWorkExecutor.Execute<IReadOnlyDocumentStore<Space, string>, Space>(async (spaceStore, ct) => await spaceStore.GetAsync(feed.SpaceId.Value, ct), CancellationToken.None).GetAwaiter().GetResult();
        return new FeedOpenIdConnectContext(dbSpace, feed);
    }
}
