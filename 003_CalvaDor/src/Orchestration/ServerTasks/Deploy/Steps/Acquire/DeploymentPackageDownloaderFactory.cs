/*
 * Builds a deployment package downloader from the feed list and the cache policy and cachers the
 * caller supplies. Each CreatePackageDownloader call reads the feeds again and hands that list to
 * a new downloader.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Packages;
using Octopus.Core.Packages.Caching;
using Octopus.Core.Persistence;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire
{
    public class DeploymentPackageDownloaderFactory : IDeploymentPackageDownloaderFactory
    {
        private readonly IReadOnlyDocumentStore<Feed, string> feedDocumentStore;
        private readonly IPackageFeedFactory packageFeedFactory;

        public DeploymentPackageDownloaderFactory(
            IReadOnlyDocumentStore<Feed, string> feedDocumentStore,
            IPackageFeedFactory packageFeedFactory)
        {
            this.feedDocumentStore = feedDocumentStore;
            this.packageFeedFactory = packageFeedFactory;
        }

        public IDeploymentPackageDownloader CreatePackageDownloader(
            PackageCachePolicy packageCachePolicy,
            IPackageCacher packageCacher,
            IGitResourcePackageCacher gitResourcePackageCacher)
        {
            IReadOnlyList<Feed> feeds = GetFeeds();
            return new DeploymentPackageDownloader(packageFeedFactory, feeds, packageCachePolicy, packageCacher, gitResourcePackageCacher);
        }

        /// <summary>
        /// Goes through the store's full-table cache and copies every feed into a list, so the
        /// downloader works from a fixed set rather than a live query.
        /// </summary>
        IReadOnlyList<Feed> GetFeeds() => feedDocumentStore.WithFullTableCache().Query().ToList();
    }
}
