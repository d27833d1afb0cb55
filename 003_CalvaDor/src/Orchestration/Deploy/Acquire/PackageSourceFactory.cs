/*
 * Builds a package source from every feed in the relational store. Each feed is paired with the
 * shared downloader, a cache policy picked by the caller and the current log context.
 */
using System.Collections.Generic;
using System.Linq;
using Octopus.Core.Model.NuGet;
using Octopus.Core.Packages;
using Octopus.Core.RelationalStorage;
using Octopus.Shared.Diagnostics;

namespace CalvaDor.Orchestration.Deploy.Acquire
{
    public class PackageSourceFactory : IPackageSourceFactory
    {

        readonly IRelationalStore store;        
        readonly IPackageDownloader downloader;

        public PackageSourceFactory(IRelationalStore store, IPackageDownloader downloader)
        {
            this.store = store;
            this.downloader = downloader;
        }

        public IPackageSource CreatePackageSource(bool forcePackageDownload)
        {
            var feeds = GetFeeds();

            // Forcing a download refreshes the cache, and otherwise a cached copy is used when one
            // is present.
            var policy = forcePackageDownload ? PackageCachePolicy.RefreshCache : PackageCachePolicy.UseCacheIfAvailable;

            return new PackageSource(downloader, feeds, policy, Log.Octopus().CurrentContext);
        }

        List<NuGetFeedProperties> GetFeeds()
        {
            using (var trans = store.BeginTransaction())
            {
                // Both ToList calls run inside the using block, so the feed rows are read and
                // mapped before the transaction is disposed.
                return trans.Query<Feed>().ToList().Select(f => new NuGetFeedProperties
                {
                    Id = f.Id,
                    FeedPassword = f.Password,
                    FeedUri = f.FeedUri,
                    FeedUsername = f.Username
                }).ToList();
            }
        }
    }
}
