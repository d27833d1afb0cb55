/*
 * Builds package downloaders for a deployment. Each call reads every Feed record from the
 * relational store in a throttled, retriable transaction, then hands that list, a cache policy and
 * the log context to a new DeploymentPackageDownloader.
 */
using System.Collections.Generic;
using Nevermore;
using Octopus.Core.Model.Feed;
using Octopus.Core.Packages;
using Octopus.Shared.Diagnostics;
using Octopus.Core.Tasks;

namespace CalvaDor.Orchestration.Deploy.Acquire
{
    public class DeploymentPackageDownloaderFactory : IDeploymentPackageDownloaderFactory
    {
        private readonly IRelationalStore store;
        private readonly IPackageFeedFactory packageFeedFactory;
        private readonly ITaskContext taskContext;

        public DeploymentPackageDownloaderFactory(IRelationalStore store, IPackageFeedFactory packageFeedFactory, ITaskContext taskContext)
        {
            this.store = store;
            this.packageFeedFactory = packageFeedFactory;
            this.taskContext = taskContext;
        }
        public IDeploymentPackageDownloader CreatePackageDownloader(bool forcePackageDownload, LogContext logContext)
        {
            var feeds = GetFeeds();
            // Forcing a download skips the package cache; otherwise a cached copy is used when
            // available.
            var packageCachePolicy = forcePackageDownload ? PackageCachePolicy.Skip : PackageCachePolicy.UseIfAvailable;
            return new DeploymentPackageDownloader(packageFeedFactory, feeds, packageCachePolicy, taskContext, logContext);
        }

        private List<Feed> GetFeeds()
        {
            // The feed list is a snapshot taken per call, so feeds changed afterwards are not seen
            // by downloaders already created.
            using (var transaction = store.BeginTransaction(RetriableOperation.Throttled, "DeploymentPackageDownloaderFactory"))
                return transaction.Query<Feed>().ToList();
        }
    }
}
