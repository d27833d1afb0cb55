/*
 * Reads a package version's release notes from its feed and caches them in memory for ten minutes
 * per key. GetReleaseNotes looks up the cache under "PackageReleaseNotes:" plus the key's
 * feed:package:version text. Only on a miss does it load the feed document, get a repository from
 * the feed factory and read the notes. A null result from the feed becomes an exception, which
 * ListPackageNotesRequestHandler reports as a failed entry.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Caching.Memory;
using Octopus.Core.Model.Feeds;
using Octopus.Core.Packages;
using Octopus.Core.Persistence;
using Octopus.Versioning;
using Serilog;

namespace Octopus.Core.Features.Packages
{
    public class PackageNotesRetriever : IPackageNotesRetriever
    {
        const int CacheTtlMinutes = 10;
        
        readonly IMemoryCache cache;
        readonly IPackageFeedFactory packageRepositoryFactory;
        readonly IDocumentStore<Feed, string> feedDocumentStore;
        readonly ILogger logger;

        public PackageNotesRetriever(
            IMemoryCache cache,
            IPackageFeedFactory packageRepositoryFactory,
            ILogger logger,
            IDocumentStore<Feed,string> feedDocumentStore)
        {
            this.cache = cache;
            this.packageRepositoryFactory = packageRepositoryFactory;
            this.feedDocumentStore = feedDocumentStore;
            this.logger = logger;
        }

        public async Task<PackageNotes> GetReleaseNotes(PackageKey packageKey, CancellationToken cancellationToken)
        {
            var releaseNotesCacheKey = $"PackageReleaseNotes:{packageKey}";

            return await cache.GetOrCreateAsync(releaseNotesCacheKey, async entry =>
            {
                // The expiry is absolute, so a cached entry lapses ten minutes after creation no
                // matter how often it is read.
                entry.AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(CacheTtlMinutes);
                return await GetReleaseNotesFromFeed(packageKey, cancellationToken);
            });
        }

        async Task<PackageNotes> GetReleaseNotesFromFeed(PackageKey packageKey, CancellationToken cancellationToken)
        {
            var feed = await feedDocumentStore.GetAsync(packageKey.FeedId, cancellationToken);
            
            // The version text is parsed with the default version format of the feed's type before
            // the notes are requested. For example, "1.2.0" becomes a version object of that feed
            // type's format.
            var releaseNotes = await packageRepositoryFactory.CreatePackageFeed(feed)
                .GetNotes(packageKey.PackageId, VersionFactory.CreateVersion(packageKey.Version, feed.FeedType.DefaultVersionFormat()), logger, cancellationToken);
            
            if (releaseNotes == null)
                throw new Exception($"The package {packageKey.PackageId} version {packageKey.Version} was not found in the feed");

            return releaseNotes;
        }
    }
}
