/*
 * Exposes a GitHub repository as a package feed. Package ids take the form owner/repo, versions
 * come from the repository's tags, and a version's package is the zip archive of that tag. Every
 * network call goes through one GitHubEndpointProxy, built from the feed's URI, credentials and
 * retry settings. Listing versions pages through tags, then fills in title, date and notes from
 * releases that match those tags. Downloads are written into the package cache with progress
 * reporting and then de-nested, and cached lookups read back from the same cache using the same
 * identity and ".zip" extension.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using Nito.Disposables.Internals;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Octopus.Core.Extensions;
using Octopus.Core.Features.Releases;
using Octopus.Core.Model.GitHub;
using Octopus.Core.Packages.PackageConversion.Archives;
using Octopus.Diagnostics.OpenTelemetry;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Shared.Util;
using Serilog;

namespace Octopus.Core.Packages.GitHub
{
    public class GitHubPackageFeed : IPackageFeedWithLocalCache
    {
        /// <summary>
        /// Buffer size that DownloadPackageToLocalCache passes to CopyToAsyncWithProgress.
        /// </summary>
        const int DefaultCopyBufferSize = 81920;
        /// <summary>
        /// Splits package ids and search terms into owner and repository parts.
        /// </summary>
        const char OwnerRepoSeparator = '/';
        /// <summary>
        /// Used both when creating and when looking up cached packages, so the two calls find the
        /// same files.
        /// </summary>
        const string Extension = ".zip";
        readonly GitHubFeed feed;
        readonly IPackageCache packageCache;
        readonly IOctopusFileSystem fileSystem;
        readonly GitHubEndpointProxy proxy;
        public bool SupportsDownloadOnAgent => true;

        public GitHubPackageFeed(GitHubFeed feed, IOctopusFileSystem fileSystem, IPackageCache packageCache, HttpClient httpClient)
        {
            this.feed = feed;
            this.fileSystem = fileSystem;
            this.packageCache = packageCache;
            // The proxy is created once and takes the feed's values at construction time.
            proxy = new GitHubEndpointProxy(httpClient, feed.FeedUri, feed.Username, feed.Password, feed.DownloadAttempts, feed.DownloadRetryBackoffSeconds);

        }

        (string owner, string repo) SplitPackageId(string packageId)
        {
            // Examples: "octo/tool" gives ("octo","tool"), "tool" gives (null,"tool"), "octo/"
            // gives ("octo",""), and "a/b/c" gives ("a","b"), dropping the rest.
            var packageIdArray = packageId.Split(OwnerRepoSeparator);
            return packageIdArray.Length > 1 ? (packageIdArray[0], packageIdArray[1]) : (null, packageId);
        }

        public async Task<(PackageDescription[] packageDescriptions, int totalResults)> SearchPackages(string term, ILogger logger, CancellationToken cancellationToken, int skip = 0, int take = 30)
        {
            using var activity = Octopus.Diagnostics.OpenTelemetry.ActivitySources.Default.StartActivity("GitHubPackageFeed.SearchPackages");
            activity?.SetTag("octopus.parameter.skip", skip);
            activity?.SetTag("octopus.parameter.take", take);
            if (string.IsNullOrWhiteSpace(term)) throw new InvalidOperationException("Please supply a search term");
            var (owner, repo) = SplitPackageId(term);
            // repo is case sensitive, though data qualifiers (org) are not
            // Cannot search on term full_name
            var termToSearch = owner == null ? HttpUtility.UrlEncode(term) :
                string.IsNullOrWhiteSpace(repo) ? $"org:{HttpUtility.UrlEncode(owner)}" : $"\"{HttpUtility.UrlEncode(repo)}\" org:{HttpUtility.UrlEncode(owner)}";
            // The term is built from its split parts, each URL-encoded: "tool" is searched as free
            // text, "octo/" becomes org:octo, and "octo/tool" becomes "tool" (in quotes) followed
            // by org:octo.
            var results = await proxy.Search(termToSearch, skip, take, cancellationToken, logger);
            // total_count is read from the raw response before the shape of the response is
            // checked.
            var totalResults = int.Parse((string)results?["total_count"]);
            // A response without an items array gives an empty page, but the reported total is
            // kept.
            if (!(results is JObject o) || !(o.GetValue("items") is JArray items))
            {
                return (Array.Empty<PackageDescription>(), TotalResults: totalResults);
            }

            // full_name is owner/repo, so each result can be passed straight back as a packageId
            // to the other methods.
            var packages = items.Select(dt => new PackageDescription
            {
                Name = (string)dt["full_name"],
                PackageId = (string)dt["full_name"] ?? throw new Exception("GitHub returned null for the full_name"),
                Description = (string)dt["description"]
            }).ToArray();
            return (packages, TotalResults: totalResults);
        }

        public async Task<(PackageVersion[] packageVersions, int totalResults)> ListVersions(string packageId, ILogger logger, PackageVersionSearchOptions searchOptions, CancellationToken cancellationToken,
            int skip = 0, int take = 30, bool includeReleaseNotes = false)
        {
            using var activity = Octopus.Diagnostics.OpenTelemetry.ActivitySources.Default.StartActivity("GitHubPackageFeed.ListVersions");
            activity?.SetTag("octopus.parameter.skip", skip);
            activity?.SetTag("octopus.parameter.take", take);
            activity?.SetTag("octopus.parameter.includeReleaseNotes", includeReleaseNotes);
            var (owner, repo) = SplitPackageId(packageId);
            if (string.IsNullOrWhiteSpace(owner) || string.IsNullOrWhiteSpace(repo))
                throw new InvalidOperationException("Invalid PackageId for GitHub feed. Expecting format `<owner>/<repo>`");
            // Tags are fetched 100 per page and filtered by the version rules before any sorting,
            // because their order is not used.
            var matched = await proxy.PageTagRequestsAsToken(owner, repo, cancellationToken, 100)
                // From testing, GitHub does not seem to sort the tags like it does for releases.
                // We need filter by matching tags to fetch its release information.
                .Where(tag => searchOptions.SatisfiesVersion(tag.Version))
                .ToListAsync(cancellationToken);
            // The page is cut only after a descending sort. For example, with 250 matching tags,
            // skip 30 and take 30 select ranks 31 to 60. Entries are keyed by tag name so they can
            // be matched against releases.
            var paged = matched.OrderByDescending(tag => tag.Version).Skip(skip).Take(take).ToDictionary(v => (string)v.Token["name"], v => new PackageVersion { PackageId = packageId, Version = v.Version });
            // This key set holds the page's tag names. If the page is empty, the set is empty and
            // TakeWhile ends release paging at once.
            var keys = paged.Keys.ToHashSet();

            // We are limited to (100 * (maxPages = 10)) records of tags when paging namely 1000 records.
            // In order to handle feeds providing more than maxPages * perPage records, which is possible if
            // a project has more than the maximum of 1000 tags.
            // We are checking here also if the release exists.
            var includesRelease = await proxy.PageReleaseRequests(owner, repo, cancellationToken)
                .TakeWhile(k => keys.Count > 0)
                .Where(result => keys.Contains((string)result["tag_name"]))
                .ToListAsync(cancellationToken);
            // For each release whose tag is on the page, the matching PackageVersion is updated in
            // place. Title falls back to the tag name, Published is set only if the date parses,
            // and notes are kept only when requested and not blank.
            includesRelease.ForEach(result =>
            {
                var key = (string)result["tag_name"];
                var value = paged[key];
                var name = (string)result["name"];
                var body = (string)result["body"];
                if (DateTimeOffset.TryParse((string)result["published_at"], out var publishedAt))
                {
                    value.Published = publishedAt;
                }
                value.Title = string.IsNullOrWhiteSpace(name) ? key : name;
                value.ReleaseNotes = string.IsNullOrWhiteSpace(body) || !(includeReleaseNotes) ? null : body;
                keys.Remove(key);
            });
            // The total counts every tag that satisfies the rules, not just the returned page.
            var total = matched.Count;

            // The order of dictionary values is not relied on, so the page is sorted again.
            var versions = paged.Values.OrderByDescending(v => v.Version).ToArray();
            return (versions, total);
        }

        public async Task<IEnumerable<(PackageVersionSearchOptions searchOption, PackageVersion package)>> GetLatestVersionPerVersionRule(string packageId, IEnumerable<PackageVersionSearchOptions> searchOptions, CancellationToken cancellationToken)
        {
            using var activity = Octopus.Diagnostics.OpenTelemetry.ActivitySources.Default.StartActivity("GitHubPackageFeed.GetLatestVersionPerVersionRule");
            var (owner, repo) = SplitPackageId(packageId);
            if (string.IsNullOrWhiteSpace(owner) || string.IsNullOrWhiteSpace(repo))
                throw new InvalidOperationException("Invalid PackageId for GitHub feed. Expecting format `<owner>/<repo>`");

            // All tags are fetched once and reused for every rule, instead of making one request
            // per rule.
            var packageVersionTokens = await proxy.PageTagRequestsAsToken(owner, repo, cancellationToken, 100).ToListAsync(cancellationToken);

            // The result is enumerated lazily, but it only reads the list that has already been
            // fetched. A rule with no matching tag is paired with null.
            return searchOptions.Select(searchOption =>
            {
                var latest = packageVersionTokens.WhereNotNull()
                    .Where(tag => searchOption.SatisfiesVersion(tag.Version))
                    .OrderByDescending(v => v.Version)
                    .Select(tag => new PackageVersion { PackageId = packageId, Version = tag.Version })
                    .FirstOrDefault();

                return new ValueTuple<PackageVersionSearchOptions, PackageVersion>(searchOption, latest);
            });
        }

        /// <summary>
        /// This returns Information from the Github Api for the specific version of the package.
        /// For a release this is its title, release notes and publish date;
        /// without a release it describes the tagged commit.
        /// </summary>
        public async Task<PackageNotes> GetNotes(string packageId, Octopus.Versioning.IVersion version,
            ILogger logger, CancellationToken cancellationToken)
        {
            using var activity = Octopus.Diagnostics.OpenTelemetry.ActivitySources.Default.StartActivity("GitHubPackageFeed.GetNotes");
            var (owner, repository) = SplitPackageId(packageId);
            if (string.IsNullOrWhiteSpace(owner) || string.IsNullOrWhiteSpace(repository))
                throw new InvalidOperationException("Invalid PackageId for GitHub feed. Expecting format `<owner>/<repo>`");

            // A null result means the tag has no release, so the notes are built from the tag and
            // its target instead.
            var release = await proxy.GetReleaseByVersionTag(owner, repository, version, cancellationToken);
            var notes = new PackageNotes();
            // This handles the case where the release does not exist, fetching the tag message and SHA for the notes
            if (release == null)
            {
                // The tag ref's object is either the commit itself or an annotated tag object; its
                // URL is fetched to get the details.
                var foundTag = await proxy.GetTagByVersionTag(owner, repository, version, cancellationToken);
                var tag = foundTag["object"];
                var url = (string)tag?["url"];
                var (_, fullTag) = await proxy.TryPerformRequest(url, cancellationToken);
                // If the tag?["type"] is a tag an object["object"] is getting pointed at,
                // if it's a commit, then object["sha"] is a commit
                var sha = (string)tag?["type"] == "commit" ? (string)tag["sha"] : (string)fullTag?["object"]?["sha"];
                // An annotated tag has a tagger, while a commit has an author and a committer. The
                // first of these that exists supplies the name and date.
                var tagData = fullTag?["tagger"] ?? fullTag?["author"] ?? fullTag?["committer"];
                if(tagData != null)
                {
                    var name = (string)tagData["name"];
                    var date = (DateTime?)tagData["date"];
                    // Produces text such as "commit <sha> tagged by <name> at <date>".
                    notes.Description = $"commit {sha} tagged by {name} at {date}";
                }
                else
                {
                    notes.Description = $"commit {sha}";
                }

            }
            else
            {
                var title = (string)release["name"];
                var body = (string)release["body"];
                // A blank release name or body becomes null. published_at is read directly as a
                // DateTime.
                notes.Description = string.IsNullOrWhiteSpace(title) ? null : title;
                notes.ReleaseNotes = string.IsNullOrWhiteSpace(body) ? null : body;
                notes.Published = release.Value<DateTime>("published_at");
            }
            return notes;
        }

        /// <summary>
        /// Starts the copy, then polls the destination's Position every 200 ms and reports a
        /// percentage; for example, 40 of 160 bytes reports 25. Progress is reported only when a
        /// callback is given and Content-Length is known; otherwise the method just awaits the
        /// copy.
        /// </summary>
        public static async Task CopyToAsyncWithProgress(HttpResponseMessage response, Stream destination, Action<int> progress, int bufferSize, CancellationToken token)
        {
            using var activity = Octopus.Diagnostics.OpenTelemetry.ActivitySources.Default.StartActivity("GitHubPackageFeed.CopyToAsyncWithProgress");
            var length = response.Content.Headers.ContentLength;
            await using var source = await response.Content.ReadAsStreamAsync(token);
            var copyTask = source.CopyToAsync(destination, bufferSize, token);

            if (progress != null && length.HasValue)
            {
                while (!copyTask.IsCompleted && !token.IsCancellationRequested)
                {
                    try
                    {
                        progress((int)(destination.Position / (double)length.Value * 100));
                        await Task.Delay(200, token);
                    }
                    catch (Exception)
                    {
                        break;
                    }
                }

                token.ThrowIfCancellationRequested();
                progress(100);
            }
            // Awaiting here rethrows any failure from the copy itself, after progress has already
            // reported 100.
            await copyTask;
        }

        public IFeed GetConfiguration()
        {
            return feed;
        }

        public string GetDescription()
        {
            return feed.GetDescription();
        }

        public async Task<StoredPackage> DownloadPackageToLocalCache(string packageId, Octopus.Versioning.IVersion version,
            ITaskLog log, CancellationToken cancellationToken)
        {
            using var activity = Octopus.Diagnostics.OpenTelemetry.ActivitySources.Default.StartActivity("GitHubPackageFeed.DownloadPackageToLocalCache");
            var (owner, repository) = SplitPackageId(packageId);
            if (string.IsNullOrWhiteSpace(owner) || string.IsNullOrWhiteSpace(repository))
                throw new InvalidOperationException("Invalid PackageId for GitHub feed. Expecting format `<owner>/<repo>`");
            var identity = new PackageIdentity(packageId, version, feed.Id);
            try
            {
                // The cache supplies the file path and calls this delegate to fill it, then
                // returns the stored package along with its hash.
                var cachedPackage = await packageCache.CreateCachedPackageWithFile(identity, Extension,
                    async (filePath, ct) =>
                    {
                        using var response = await proxy.GetZipDownloadResponseMessage(owner, repository, version, ct);
                        await using var fileStream = File.OpenWrite(filePath);
                        var length = response.Content.Headers.ContentLength;
                        log.Verbose(length.HasValue
                            ? $"Downloading {identity} ({length.Value.ToFileSizeString()}) to Package Cache"
                            : $"Downloading {identity} to Package Cache");

                        await CopyToAsyncWithProgress(response, fileStream,
                            progress => log.UpdateProgress(progress, $"Downloading {identity} ({length?.ToFileSizeString()})"), DefaultCopyBufferSize, ct);
                        // Closing here flushes and releases the file before
                        // ZipTools.DeNestContents works on it at the same path.
                        fileStream.Close();
                        log.Verbose(
                            "Download completed. Zip contents being processed to de-nest contents from root directory.");
                        // Removes the single root folder that GitHub zip archives place around the
                        // repository contents.
                        ZipTools.DeNestContents(filePath);
                    }, cancellationToken);

                log.Verbose($"Downloaded {cachedPackage} with computed SHA1 {cachedPackage.Hash}.");

                return cachedPackage;
            }
            catch (Exception ex)
            {
                activity?.SetStatus(ActivityStatusCode.Error);
                // Cancellation is rethrown with its original stack, so callers see an
                // OperationCanceledException. Any other error is wrapped with the package identity
                // and feed description.
                var unpackedException = ex.UnpackFromContainers();
                if (unpackedException is OperationCanceledException)
                    ExceptionDispatchInfo.Capture(unpackedException).Throw();

                throw new Exception($"Unable to download package {identity} from {GetDescription()}: {unpackedException.Message}", unpackedException);
            }
        }

        public async Task<StoredPackage> GetLocallyCachedPackageOrDefault(string packageId,
            Octopus.Versioning.IVersion version, string expectedPackageHash,
            CancellationToken cancellationToken)
        {
            // The lookup is synchronous; this await only satisfies the async signature.
            await Task.CompletedTask;

            return packageCache.GetPackage(new PackageIdentity(packageId, version, feed.Id), Extension,
                expectedPackageHash);
        }
    }
}
