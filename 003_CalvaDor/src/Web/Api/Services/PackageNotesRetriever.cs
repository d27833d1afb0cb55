/*
 * Fetches release notes for one package version from a feed and caches the formatted result for
 * ten minutes. TryGetReleaseNotes loads the feed record in its own short transaction and then asks
 * the cache for a key built from the feed, package and version. On a miss, GetReleaseNotes queries
 * the feed and turns failures into failed results instead of exceptions.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using Nevermore;
using Octopus.Core.Extensions;
using Octopus.Core.Packages;
using Octopus.Core.RelationalStorage;
using Octopus.Core.Util;
using CalvaDor.Caching;
using Octopus.Versioning;

namespace CalvaDor.Web.Api.Services
{
    public class PackageNotesRetriever : IPackageNotesRetriever
    {
        const int CacheTtlMinutes = 10;

        readonly IOctopusCache cache;
        readonly IOctopusRelationalStore store;
        readonly IPackageFeedFactory packageRepositoryFactory;

        public PackageNotesRetriever(IOctopusCache cache, IPackageFeedFactory packageRepositoryFactory, IOctopusRelationalStore store)
        {
            this.cache = cache;
            this.packageRepositoryFactory = packageRepositoryFactory;
            this.store = store;
        }

        public Result<string> TryGetReleaseNotes(string feedId, string packageId, string version)
        {
            // The feed record is loaded on every call, even when the cache already holds the
            // notes.
            var feed = GetFeed(feedId);
            // For example, feed Feeds-1, package Acme.Web and version 1.2.0 give the key
            // PackageReleaseNotes:Feeds-1:Acme.Web:1.2.0.
            var key = $"PackageReleaseNotes:{feedId}:{packageId}:{version}";
            return cache.GetOrAdd(key, () => GetReleaseNotes(feed, packageId, version), TimeSpan.FromMinutes(CacheTtlMinutes));
        }

        Result<string> GetReleaseNotes(IFeed feed, string packageId, string version)
        {
            try
            {
                var packageFeed = packageRepositoryFactory.CreatePackageFeed(feed);
                PackageNotes notes;
                try
                {
                    // The version string is parsed with the default version format for the feed's
                    // type, and the request is given no cancellation.
                    notes = packageFeed.GetNotes(packageId, VersionFactory.CreateVersion(version, FeedTypeExtensions.DefaultVersionFormat(feed.FeedType)), CancellationToken.None);
                }
                catch (WebException ex)
                {
                    // A WebException yields a message about the feed request; any other error,
                    // including one from creating the feed client or parsing the version, falls to
                    // the outer catch.
                    return Result<string>.Failed($"Failed to query the package feed; the request failed with: {ex.Message}");
                }

                if (notes == null)
                {
                    return Result<string>.Failed("The package was not found in the feed");
                }

                // Empty or whitespace release notes fall back to the package description.
                var notesValue = notes.ReleaseNotes;
                if (string.IsNullOrWhiteSpace(notesValue))
                    notesValue = notes.Description;
                var published = notes.Published.HasValue ? $"Published: {notes.Published.NormalFormatDateAndTimeWithTimeZone()}" : null;

                // The output is an HTML fragment: a small paragraph with the publish time when it
                // is known, followed by the notes text. With no date and no notes, the result is
                // an empty string.
                var resultString = new StringBuilder();
                if (published != null)
                    resultString.Append($"<p class='small'>{published}</p>");
                if (!string.IsNullOrWhiteSpace(notesValue))
                    resultString.Append(notesValue);
                // The string converts implicitly to a successful Result.
                return resultString.ToString();
            }
            catch (Exception ex)
            {
                return Result<string>.Failed("Failed to retrieve notes: " + ex.Message);
            }
        }

        /// <summary>
        /// Opens a transaction only long enough to load the feed and disposes it before the feed is
        /// used.
        /// </summary>
        IFeed GetFeed(string feedId)
        {
            using (var transaction = store.BeginTransaction(RetriableOperation.Delete | RetriableOperation.Select, $"{nameof(PackageNotesRetriever)}"))
            {
                return transaction.LoadRequired<Core.Model.Feed.Feed>(feedId);
            }
        }
    }
}
