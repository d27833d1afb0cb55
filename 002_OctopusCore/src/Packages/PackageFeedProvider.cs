/*
 * Resolves which configured feed a package identity refers to and builds a package feed for it
 * through the factory. Feeds are supplied at construction and matched on the identity's FeedId,
 * and an unknown ID throws. AdditionalVariables asks the created feed for extra variables only
 * when it implements IPackageFeedWithContributedVariables, and otherwise returns an empty
 * dictionary.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Diagnostics;
using Octopus.Variables;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Packages
{
    public class PackageFeedProvider : IPackageFeedProvider
    {
        readonly System.Collections.Generic.IReadOnlyList<IFeed> feeds;
        readonly IPackageFeedFactory packageFeedFactory;

        public PackageFeedProvider(System.Collections.Generic.IReadOnlyList<IFeed> feeds, IPackageFeedFactory packageFeedFactory)
        {
            this.feeds = feeds;
            this.packageFeedFactory = packageFeedFactory;
        }

        public IPackageFeed GetPackageFeedFor(PackageIdentity identifier)
        {
            // Every call goes back through the factory; nothing is cached in this class.
            return packageFeedFactory.CreatePackageFeed(GetFeedConfiguration(identifier));
        }

        public async Task<System.Collections.Generic.Dictionary<string, PropertyValue>> AdditionalVariables(PackageIdentity identifier, ITaskLog log, CancellationToken cancellationToken)
        {
            if (GetPackageFeedFor(identifier) is IPackageFeedWithContributedVariables feedWithVariables)
                return await feedWithVariables.AdditionalVariables(identifier.Id, identifier.Version, log, cancellationToken);

            return new System.Collections.Generic.Dictionary<string, PropertyValue>();
        }

        IFeed GetFeedConfiguration(PackageIdentity identifier)
        {
            // SingleOrDefault throws InvalidOperationException if two configured feeds share an
            // ID, so duplicates fail instead of one being picked.
            var feed = feeds.SingleOrDefault(f => f.Id == identifier.FeedId);
            if (feed == null)
            {
                throw new System.Exception($"There is no feed configured in Octopus with the ID '{identifier.FeedId}' specified by the package {identifier}.");
            }

            return feed;
        }
    }
}
