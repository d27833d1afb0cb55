/*
 * Talks to a Maven repository over HTTP to search artifacts, list their versions, read pom
 * descriptions and download artifacts into the local package cache. Version queries read the
 * group's metadata XML; when that is 404, they probe an archetype catalog and then the group
 * folder to tell a missing artifact from an invalid repository. Downloads first fetch per-version
 * snapshot metadata, then HEAD-probe candidate file extensions until one answers, then stream the
 * chosen file into the cache. Snapshot metadata, when present, switches every artifact and pom
 * path to the timestamped snapshot form. Most network calls run inside one shared retry policy,
 * and URLs are built from the feed URI with trailing slashes removed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using NuGet.Packaging;
using Octopus.Core.Extensions;
using Octopus.Core.Http;
using Octopus.Core.Model;
using Octopus.Core.Model.Maven;
using Octopus.Core.Packages.Extraction;
using Octopus.Core.Validation;
using Octopus.CoreUtilities.Extensions;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Shared.Util;
using Octopus.Versioning;
using Octopus.Versioning.Maven;
using Polly;
using Polly.Retry;
using Serilog;

namespace Octopus.Core.Packages.Maven
{
    /// <summary>
    /// Maven-backed package feed: every lookup goes through the single HttpClient created in the
    /// constructor, and downloaded files are stored through the injected package cache.
    /// </summary>
    public class ExternalMavenPackageFeed : IPackageFeedWithLocalCache
    {
        /// <summary>
        /// Number of retries after the first attempt, so each operation wrapped by
        /// GenerateRetryPolicyAsync runs at most four times.
        /// </summary>
        private const int SearchRetry = 3;

        private readonly MavenFeed feed;
        private readonly IPackageCache packageCache;
        private readonly IOctopusFileSystem fileSystem;
        private readonly HttpClient client;
        /// <summary>
        /// Fixed wait in seconds before each retry; with SearchRetry this adds up to about three
        /// seconds of waiting per operation.
        /// </summary>
        private const int SearchDelay = 1;

        public ExternalMavenPackageFeed(
            MavenFeed feed,
            IPackageCache packageCache,
            IOctopusFileSystem fileSystem,
            IOctopusHttpClientFactory clientFactory)
        {
            Ensure.IsNotNull(feed);
            Ensure.IsNotNull(packageCache);
            Ensure.IsNotNull(fileSystem);
            Ensure.IsNotNull(clientFactory);

            this.feed = feed;
            this.packageCache = packageCache;
            this.fileSystem = fileSystem;
            // The client carries the feed's credentials and has no timeout, so requests end only
            // when they complete or their cancellation token fires.
            client = clientFactory.CreateClient(feed.Username, feed.Password, Timeout.InfiniteTimeSpan);
        }

        public bool SupportsDownloadOnAgent => true;

        /// <summary>
        /// Treats the term as a full package ID and returns at most one description, built from the
        /// highest version found; the count returned is that list's length, zero or one.
        /// </summary>
        public async Task<(PackageDescription[] packageDescriptions, int totalResults)> SearchPackages(string term,
            ILogger logger,
            CancellationToken cancellationToken,
            int skip = 0,
            int take = 30)
        {
            // Maven doesn't have a collection of the latest version of packages - you have to know the full package 
            // name to query its metadata, which includes the latest version.
            // Therefore, we treat the term as a full package name, query for all versions, and return the most recent
            // semantic version we're able to find.

            if (string.IsNullOrWhiteSpace(term))
            {
                // Whitespace-only terms are rejected before any request is sent.
                throw new InvalidOperationException("Please supply a search term");
            }

            // No version is attached to the ID here, so the metadata query below keeps every
            // listed version.
            var newGav = MavenPackageID.CreatePackageIdFromOctopusInput(term);
            MavenPackageID[] versions = (await GetPackageVersionsInDescendingOrder(newGav, cancellationToken, logger)).ToArray();

            var latestVersion = versions.FirstOrDefault();
            var result = new List<PackageDescription>();

            if (latestVersion != null)
            {
                // The details are null when the pom is 404, in which case the ID's display name
                // and semantic version fill the description instead.
                var packageDetails = await GetPackageDetails(latestVersion, cancellationToken, logger);

                result.Add(new PackageDescription
                {
                    Description = packageDetails?.Description,
                    Name = packageDetails?.Title,
                    PackageId = packageDetails?.PackageId ?? latestVersion.DisplayName,
                    LatestVersion = packageDetails?.Version ?? latestVersion.SemanticVersion
                });
            }

            return (result.ToArray(), result.Count);
        }

        /// <summary>
        /// Lists versions newest first, keeping only those that parse as semantic versions and
        /// satisfy the search options, then applies skip and take.
        /// </summary>
        public async Task<(PackageVersion[] packageVersions, int totalResults)> ListVersions(string packageId,
            ILogger logger,
            PackageVersionSearchOptions searchOptions,
            CancellationToken cancellationToken,
            int skip = 0,
            int take = 30,
            bool includeReleaseNotes = false)
        {
            var versions = (await GetPackageVersionsInDescendingOrder(MavenPackageID.CreatePackageIdFromOctopusInput(packageId), cancellationToken, logger)).ToArray();
            var result = versions.Where(p => p.SemanticVersion != null)
                                 .Where(p => searchOptions.SatisfiesVersion(p.SemanticVersion))
                                 .Skip(skip)
                                 .Take(take)
                                 .Select(p => new PackageVersion
                                 {
                                     Version = p.SemanticVersion,
                                     PackageId = p.DisplayName
                                 })
                                 .ToArray();

            // The total is the count of every version in the metadata, taken before the
            // semantic-version filter, the search options and paging.
            return (result, versions.Length);
        }

        /// <summary>
        /// Passing the version restricts the metadata query to entries with an equal semantic
        /// version, so the first element is the requested version if it exists.
        /// </summary>
        public async Task<PackageNotes> GetNotes(string packageId,
            IVersion version,
            ILogger logger,
            CancellationToken cancellationToken)
        {
            var mavenGav = (await GetPackageVersionsInDescendingOrder(
                               MavenPackageID.CreatePackageIdFromOctopusInput(packageId, version),
                               cancellationToken,
                               logger)
                           )
                           .ToArray()
                           .FirstOrDefault();

            // An empty match, for example a version absent from the metadata, becomes an
            // InvalidMavenArtifactException instead of empty notes.
            if (mavenGav == null)
            {
                throw new InvalidMavenArtifactException($"Maven artifact {packageId} version {version} was not found.");
            }

            var packageDetails = await GetPackageDetails(mavenGav, cancellationToken, logger);

            return new PackageNotes
            {
                Description = packageDetails?.Description,
                Published = packageDetails?.Published
            };
        }

        public IFeed GetConfiguration()
        {
            return feed;
        }

        public string GetDescription()
        {
            return feed.GetDescription();
        }

        /// <summary>
        /// Reads the group metadata and returns its versions sorted highest first by Maven version
        /// comparison. A 404 falls back to two HEAD probes: an empty result means the repository
        /// exists but lacks the artifact, and an exception means neither probe found anything.
        /// </summary>
        async Task<IEnumerable<MavenPackageID>> GetPackageVersionsInDescendingOrder(
            MavenPackageID gav,
            CancellationToken cancellationToken,
            ILogger logger)
        {
            Ensure.IsNotNull(gav);

            var uri = SanitiseFeedUri(feed.FeedUri) + gav.GroupMetadataPath;
            logger.Verbose("Accessing package index from {Uri}", uri);

            // The retry policy handles every exception, so the InvalidMavenRepoException thrown at
            // the end is also retried before it reaches the caller.
            return await GenerateRetryPolicyAsync<IEnumerable<MavenPackageID>>().ExecuteAsync(async retryCancellationToken =>
                {
                    var response = await client.GetAsync(uri, retryCancellationToken);
                    // Any non-404 failure status throws and is retried; only 404 moves on to the
                    // fallback probes.
                    if (response.StatusCode != System.Net.HttpStatusCode.NotFound)
                    {
                        response.EnsureSuccessStatusCode();

                        var xml = await response.Content.ReadAsStringAsync(cancellationToken);
                        var doc = new XmlDocument();
                        doc.LoadXml(xml);

                        // With no requested version every entry is kept; otherwise only entries
                        // whose semantic version equals it, so unparseable version strings drop
                        // out whenever a version was asked for.
                        var result = doc.SelectNodes("/metadata/versioning/versions/version")
                                        ?.Cast<XmlNode>()
                                        .Select(package => new MavenPackageID(gav.Group, gav.Artifact, package.InnerText))
                                        .Where(newGav => gav.Version == null || (newGav.SemanticVersion != null && newGav.SemanticVersion.Equals(gav.SemanticVersion)))
                                        .OrderByDescending(newGav => new ComparableVersion(newGav.Version));

                        // A found metadata file returns here even when its version list is empty,
                        // so the probes below run only after a 404 or a null node list.
                        if (result != null)
                            return result;
                    }

                    // The archetype catalog sits at the repository root, so its presence shows the
                    // feed URI points at a Maven repository.
                    var archetypeUri = $"{SanitiseFeedUri(feed.FeedUri)}/archetype-catalog.xml";
                    logger.Verbose("Checking for the presence of an archetype catalog at {Uri}", archetypeUri);

                    using (var request = new HttpRequestMessage(HttpMethod.Head, archetypeUri))
                        using (var archetypeResponse = await client.SendAsync(request, retryCancellationToken))
                        {
                            // A non-404 answer must still be a success status, otherwise it throws
                            // and the whole lookup is retried.
                            if (archetypeResponse.StatusCode != System.Net.HttpStatusCode.NotFound)
                            {
                                archetypeResponse.EnsureSuccessStatusCode();
                                return Array.Empty<MavenPackageID>();
                            }
                        }

                    // Trailing slash is required here for certain Maven repositories - JFrog will return 404 if this is not present
                    var groupUri = $"{SanitiseFeedUri(feed.FeedUri)}/{gav.Group.Replace('.', '/')}/";
                    logger.Verbose("Checking for the presence of a group folder at {Uri}", groupUri);

                    using (var request = new HttpRequestMessage(HttpMethod.Head, groupUri))
                        using (var archetypeResponse = await client.SendAsync(request, retryCancellationToken))
                        {
                            // Any non-404 status on the group folder, successful or not, is taken
                            // to mean the group exists, so an empty list is returned.
                            if (archetypeResponse.StatusCode != System.Net.HttpStatusCode.NotFound)
                            {
                                return Array.Empty<MavenPackageID>();
                            }
                        }

                    // If we receive 404 for both queries then we can be confident that the package/repository doesn't exist
                    throw new InvalidMavenRepoException("No results were found and all attempts to query the Maven repository returned 404. Check the package ID is in the format Group:Artifact e.g. com.google.guava:guava or junit:junit and that the Maven repository URL is valid. (" + feed.FeedUri + ")");
                },
                cancellationToken);
        }

        /// <summary>
        /// Fetches the pom for one version and turns it into a MavenPackage. Snapshot metadata
        /// decides whether the timestamped snapshot pom path or the default path is used, and a 404
        /// pom yields null.
        /// </summary>
        async Task<MavenPackage> GetPackageDetails(MavenPackageID gav,
            CancellationToken cancellationToken,
            ILogger logger)
        {
            Ensure.IsNotNull(gav);

            // Check if SNAPSHOT version
            var snapshotMetadataUri = $"{SanitiseFeedUri(feed.FeedUri)}{gav.GroupVersionMetadataPath}";
            logger.Verbose("Accessing metadata from {SnapshotMetadataUri}", snapshotMetadataUri);

            // This metadata fetch happens once, outside the pom retry below; any non-success
            // status gives null, which selects the default pom path.
            var snapshotMetadata = await GetSnapshotMetadata(snapshotMetadataUri, cancellationToken);

            // If the metadata has no matching pom entry, GetLatestSnapshotRelease hands back
            // gav.Version, which becomes the snapshot path argument.
            var path = snapshotMetadata == null
                ? gav.DefaultGroupVersionPomPath
                : gav.SnapshotGroupVersionPomPath(
                    GetLatestSnapshotRelease(snapshotMetadata, "pom", gav.Classifier, gav.Version)
                    );

            var uri = SanitiseFeedUri(feed.FeedUri) + path;
            logger.Verbose("Accessing the pom file at {Uri}", uri);

            return await GenerateRetryPolicyAsync<MavenPackage>().ExecuteAsync(async retryCancellationToken =>
                {
                    var response = await client.GetAsync(uri, retryCancellationToken);
                    if (response.StatusCode != System.Net.HttpStatusCode.NotFound)
                    {
                        response.EnsureSuccessStatusCode();

                        return await ConvertResultToPackage(gav, response, logger, cancellationToken);
                    }

                    // A missing pom is not an error; callers fall back to values taken from the
                    // ID.
                    logger.Warning("No pom file was found for artifact {Artifact}", gav);
                    return null;
                },
                cancellationToken);
        }

        public string? GetLatestSnapshotRelease(XmlDocument snapshotMetadata,
            string extension,
            string? classifier,
            string defaultVersion = "")
        {
            // Walks versioning/snapshotVersions/snapshotVersion under the root element, matching
            // element names by local-name() so namespaced and plain metadata both work. Entries
            // must match the extension case-insensitively after trimming, and the classifier too
            // unless it is null. The survivors are ordered by their updated text, compared as
            // strings, and the first entry's value is returned; defaultVersion is returned when no
            // entry matches or the top entry has no value.
            return snapshotMetadata
                   .ToEnumerable()

                   .Select(doc => doc.DocumentElement
                                     ?.SelectSingleNode(
                                         "./*[local-name()='versioning']"))
                   .Select(node => node?.SelectNodes(
                                        "./*[local-name()='snapshotVersions']"
                                        +
                                        "/*[local-name()='snapshotVersion']"))
                   .Where(nodes => nodes != null)
                   .SelectMany(nodes => nodes!.Cast<XmlNode>())

                   .Where(node => (node.SelectSingleNode("./*[local-name()='extension']")?.InnerText.Trim() ?? "")
                       .Equals(extension.Trim(), StringComparison.OrdinalIgnoreCase))
                   .Where(node => classifier == null || (node.SelectSingleNode("./*[local-name()='classifier']")?.InnerText.Trim() ?? "")
                       .Equals(classifier.Trim(), StringComparison.OrdinalIgnoreCase))
                   .OrderByDescending(node => node.SelectSingleNode("./*[local-name()='updated']")?.InnerText)
                   .Select(node => node.SelectSingleNode("./*[local-name()='value']")?.InnerText)

                   .FirstOrDefault() ?? defaultVersion;
        }

        /// <summary>
        /// Parses the pom body and takes the root's description and name children, trimmed, using
        /// empty strings when either is missing; the Last-Modified response header supplies the
        /// published time.
        /// </summary>
        async Task<MavenPackage> ConvertResultToPackage(MavenPackageID gav,
            HttpResponseMessage response,
            ILogger logger,
            CancellationToken cancellationToken)
        {
            Ensure.IsNotNull(gav);
            Ensure.IsNotNull(response);

            try
            {
                return (await response.Content.ReadAsStringAsync(cancellationToken))
                       .Map(xml => new XmlDocument().Tee(doc => doc.LoadXml(xml)))
                       .Map(doc => new MavenPackage(
                                gav,
                                gav.SemanticVersion,
                                doc.DocumentElement
                                   ?.SelectSingleNode("./*[local-name()='description']")
                                   ?.InnerText
                                   .Trim() ?? "",
                                response.Content.Headers.LastModified,
                                doc.DocumentElement
                                   ?.SelectSingleNode("./*[local-name()='name']")
                                   ?.InnerText
                                   .Trim() ?? "",
                                "",
                                gav.Packaging
                            )
                        );
            }
            catch
            {
                // Any read or parse failure is logged and still yields a package, with "Not
                // Available" as the description, so one bad pom does not fail a search.
                logger.Warning("An exception was thrown parsing the pom file. The artifact {Artifact} will not have a description.", gav);
                return new MavenPackage(gav, gav.SemanticVersion, "Not Available", response.Content.Headers.LastModified, "", "", gav.Packaging);
            }
        }

        /// <summary>
        /// Each call builds a new policy that retries on any exception SearchRetry times, waiting
        /// SearchDelay seconds each time.
        /// </summary>
        AsyncRetryPolicy<T> GenerateRetryPolicyAsync<T>()
        {
            return Policy<T>.Handle<Exception>().WaitAndRetryAsync(SearchRetry,
                i => TimeSpan.FromSeconds(SearchDelay));
        }

        /// <summary>
        /// Resolves snapshot metadata, finds the first extension that answers a HEAD request, then
        /// downloads that file into the cache. Cancellation is rethrown as-is, and every other
        /// failure is wrapped with the package identity and feed description.
        /// </summary>
        public async Task<StoredPackage> DownloadPackageToLocalCache(string packageId,
            IVersion version, ITaskLog log,
            CancellationToken cancellationToken)
        {
            Ensure.IsNotNull(packageId);
            Ensure.IsNotNull(version);
            Ensure.IsNotNull(log);

            var mavenPackageID = MavenPackageID.CreatePackageIdFromOctopusInput(packageId, version);
            var snapshotMetadataUri = $"{SanitiseFeedUri(feed.FeedUri)}{mavenPackageID.GroupVersionMetadataPath}";
            log.Verbose("Accessing metadata from " + snapshotMetadataUri);
            // Null metadata, from any non-success status, makes the later steps use the default
            // release artifact paths.
            var snapshotMetadata = await GetSnapshotMetadata(snapshotMetadataUri, cancellationToken);

            var packageIdentifier = new PackageIdentity(packageId, version, feed.Id);

            try
            {
                // Sort fileExtension to try in order from mavenPackageID.Packaging or defaults
                // Then using FirstToRespond we use the version with a non 404 response
                var mavenGavFirst = await FirstToRespond(mavenPackageID, version.OriginalString, snapshotMetadata, log, cancellationToken);

                // The probe and the download reuse the same snapshot metadata, so both resolve the
                // same timestamped file name.
                var package = await GetReleasePackage(mavenPackageID, packageIdentifier, mavenGavFirst, snapshotMetadata, log, cancellationToken);
                log.Verbose($"Downloaded {package} to Package Cache with SHA1 {package.Hash}.");

                return package;
            }
            catch (Exception ex)
            {
                // Exceptions may arrive wrapped in containers; cancellation is unwrapped and
                // rethrown with its original stack trace so callers see a plain cancellation.
                var innerException = ex.UnpackFromContainers();
                if (innerException is OperationCanceledException)
                    ExceptionDispatchInfo.Capture(innerException).Throw();
                
                throw new Exception($"Unable to download package {packageIdentifier} from {GetDescription()}: {innerException.Message}", innerException);
            }
        }

        /// <summary>
        /// Downloads the artifact picked by FirstToRespond into the package cache, using its
        /// packaging as the file extension.
        /// </summary>
        async Task<StoredPackage> GetReleasePackage(MavenPackageID mavenPackageID, PackageIdentity packageIdentity, MavenPackageID mavenGavFirst, XmlDocument? snapshotMetadata, ILog log, CancellationToken cancellationToken)
        {
            Ensure.IsNotNull(mavenPackageID);
            Ensure.IsNotNull(packageIdentity);

            // Trimming slashes here matches SanitiseFeedUri, so this URL is the same one
            // FirstToRespond just probed.
            var downloadUrl = feed.FeedUri.TrimEnd('/') + (snapshotMetadata == null ? mavenGavFirst.DefaultArtifactPath : mavenGavFirst.SnapshotArtifactPath(GetLatestSnapshotRelease(snapshotMetadata, mavenGavFirst.Packaging, mavenGavFirst.Classifier, mavenGavFirst.Version)));
            log.Verbose("Accessing the artifact from " + downloadUrl);

            // The retry wraps the whole cache write, so a failed attempt downloads the file again;
            // a non-success status throws inside the stream callback and so is retried too.
            return await GenerateRetryPolicyAsync<StoredPackage>()
                         .ExecuteAsync(async retryCancellationToken => await packageCache.CreateCachedPackageWithStream(
                                           packageIdentity,
                                           $".{mavenGavFirst.Packaging}",
                                           async (stream, ct) => await (await client.GetAsync(downloadUrl, ct))
                                                                     .EnsureSuccessStatusCode().Content.CopyToAsync(stream, ct),
                                           retryCancellationToken), cancellationToken);
        }

        /// <summary>
        /// Looks up the cached package under each extension the JAR extractor supports, in that
        /// order, and returns the first hit or null.
        /// </summary>
        public async Task<StoredPackage?> GetLocallyCachedPackageOrDefault(string packageId, IVersion version,
            string? expectedPackageHash, CancellationToken cancellationToken)
        {
            // No asynchronous work follows; this await only lets the method keep its async
            // signature.
            await Task.CompletedTask;
            Ensure.IsNotNull(packageId);
            Ensure.IsNotNull(version);

            var packageIdentifier = new PackageIdentity(packageId, version, feed.Id);
            var extractor = new JarPackageExtractor(fileSystem);

            // Select is lazy, so lookups stop at the first extension that finds a package; an
            // exception from the cache counts as a miss for that extension.
            return extractor.SupportedExtensions
                            .Select(extension =>
                            {
                                try
                                {
                                    return packageCache.GetPackage(packageIdentifier, extension, expectedPackageHash);
                                }
                                catch
                                {
                                    return null;
                                }
                            })
                            .FirstOrDefault(package => package != null);
        }

        /// <summary>
        /// Fetches and parses an XML document, returning null for any non-success status so a
        /// missing snapshot metadata file is an ordinary outcome rather than an error.
        /// </summary>
        async Task<XmlDocument?> GetSnapshotMetadata(string uri, CancellationToken cancellationToken)
        {
            return await GenerateRetryPolicyAsync<XmlDocument>().ExecuteAsync(async retryCancellationToken =>
                {
                    var response = await client.GetAsync(uri, retryCancellationToken);
                    // Only exceptions, such as network errors or malformed XML, trigger retries;
                    // an error status returns null immediately.
                    if (response.IsSuccessStatusCode)
                    {
                        var content = await response.Content.ReadAsStreamAsync(retryCancellationToken);
                        var doc = new XmlDocument();
                        doc.Load(content);
                        return doc;
                    }

                    return null;
                },
                cancellationToken);
        }

        /// <summary>
        /// Probes candidate artifact files with HEAD requests, in extractor extension order, and
        /// returns the ID of the first that answers with success. These probes run without the
        /// retry policy.
        /// </summary>
        async Task<MavenPackageID> FirstToRespond(
            MavenPackageID mavenPackageID,
            string version,
            XmlDocument? snapshotMetadata,
            ILog log,
            CancellationToken cancellationToken)
        {
            Ensure.IsNotNull(mavenPackageID);
            Ensure.IsNotNull(version);

            // When packaging is set only the matching extension is tried, for example "jar" keeps
            // just ".jar"; when it is empty every supported extension is a candidate. The leading
            // dot is stripped so each candidate ID carries a bare packaging name.
            var packageExtensions = new GenericPackageExtractor(fileSystem).SupportedExtensions
                                                                           .Where(e => string.IsNullOrEmpty(mavenPackageID.Packaging) || e == $".{mavenPackageID.Packaging}")
                                                                           .Select(p => new MavenPackageID(mavenPackageID.Group, mavenPackageID.Artifact, version, Regex.Replace(p, @"^\.", ""), mavenPackageID.Classifier));

            foreach (var mavenGavParser in packageExtensions)
            {
                // Each candidate resolves its own snapshot file name, because snapshot entries are
                // matched by extension and classifier.
                var downloadUrl = SanitiseFeedUri(feed.FeedUri) + (snapshotMetadata == null ? mavenGavParser.DefaultArtifactPath : mavenGavParser.SnapshotArtifactPath(GetLatestSnapshotRelease(snapshotMetadata, mavenGavParser.Packaging, mavenGavParser.Classifier, mavenGavParser.Version)));
                log.Verbose("Testing for the presence of an artifact at " + downloadUrl);
                using (var request = new HttpRequestMessage(HttpMethod.Head, downloadUrl))
                    using (var response = await client.SendAsync(request, cancellationToken))
                    {
                        // Any non-success status, not just 404, moves on to the next candidate.
                        if (response.IsSuccessStatusCode)
                        {
                            return mavenGavParser;
                        }
                    }
            }

            // Reached when no candidate responds with success, including when the packaging filter
            // leaves no candidates.
            throw new Exception("Failed to find the maven artifact. Ensure the artifact exists, and that any required credentials have been supplied.");
        }

        /// <summary>
        /// Removes every trailing slash, so "repo/maven//" becomes "repo/maven" and appended paths
        /// don't produce doubled separators.
        /// </summary>
        string SanitiseFeedUri(string uri)
        {
            Ensure.IsNotNull(uri);
            return uri.TrimEnd('/');
        }
    }
}
