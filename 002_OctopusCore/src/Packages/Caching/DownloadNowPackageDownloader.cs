/*
 * Fetches a package for the cache immediately, picking a downloader by the kind of feed the
 * package comes from. AcquirePackageForCache looks up that feed. Container registry feeds go to
 * the built-in worker downloader. Any other feed must offer a local cache, which the package feed
 * downloader then uses together with the cache policy.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace Octopus.Core.Packages.Caching
{
    public class DownloadNowPackageDownloader : IPackageCacher
    {
        private readonly IBuiltInWorkerPackageDownloader builtInWorkerPackageDownloader;
        private readonly IPackageFeedPackageDownloader packageFeedPackageDownloader;

        public DownloadNowPackageDownloader(
            IBuiltInWorkerPackageDownloader builtInWorkerPackageDownloader,
            IPackageFeedPackageDownloader packageFeedPackageDownloader)
        {
            this.builtInWorkerPackageDownloader = builtInWorkerPackageDownloader;
            this.packageFeedPackageDownloader = packageFeedPackageDownloader;
        }

        public async Task<StoredPackage> AcquirePackageForCache(
            ITaskLog log,
            PackageIdentity packageIdentity,
            IPackageFeedProvider packageFeedProvider,
            PackageCachePolicy packageCachePolicy,
            CancellationToken cancellationToken)
        {
            var feed = packageFeedProvider.GetPackageFeedFor(packageIdentity);

            //Only for docker feeds
            if (feed is IContainerRegistryPackageFeed)
            {
                return await builtInWorkerPackageDownloader.Download(packageIdentity, feed, log, cancellationToken);
            }
           
            // Container registry feeds return before this check, so they need not implement
            // IPackageFeedWithLocalCache, and the cache policy is passed on only along this path.
            var cachedPackageFeed = VerifyPackageFeedHasLocalCache(feed);
            return await packageFeedPackageDownloader.DownloadPackageFromCachedFeed(packageIdentity, cachedPackageFeed, packageCachePolicy, log, cancellationToken);
        }

        /// <summary>
        /// Turns a feed without a local cache into a NotSupportedException that names the feed's
        /// description, so the caller gets that message rather than an invalid cast.
        /// </summary>
        IPackageFeedWithLocalCache VerifyPackageFeedHasLocalCache(IPackageFeed packageFeed)
        {
            if (!(packageFeed is IPackageFeedWithLocalCache cachedPackageFeed))
            {
                throw new NotSupportedException("The " + packageFeed.GetDescription() + " does not support downloading packages on the CalvaDor.");
            }

            return cachedPackageFeed;
        }
    }
}
