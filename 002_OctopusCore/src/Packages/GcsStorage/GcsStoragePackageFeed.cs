/*
 * Serves packages stored as objects in Google Cloud Storage buckets, addressing each package as
 * "<bucket>/<object path prefix>". Search, version listing, latest-version and notes lookups all
 * list the objects under that prefix through GetPackages. They parse each object filename into an
 * id and version, then filter and page the results in memory. Downloads and variable lookups
 * instead probe for "<prefix>.<version><extension>" through TryFindFile and
 * FindSingleFileInBucket. A download streams the matching object into the package cache under the
 * extension found. Every operation builds its own storage client from the credentials provider,
 * which may return a cached credential.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Google.Api.Gax;
using Google.Apis.Download;
using Google.Apis.Storage.v1.Data;
using Google.Cloud.Storage.V1;
using Octopus.CoreUtilities.Extensions;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Shared.Util;
using Octopus.Versioning;
using Serilog;

namespace Octopus.Core.Packages.GcsStorage;

/// <summary>
/// Each public query performs a fresh bucket listing; nothing from a listing is kept between calls.
/// </summary>
public class GcsStoragePackageFeed(
    Model.GcsStorage.GcsStorageFeed feed,
    IOctopusFileSystem fileSystem,
    IPackageCache packageCache,
    GcsStorageCredentials credentialsProvider)
    : IPackageFeedWithLocalCache, IPackageFeed, IPackageFeedWithContributedVariables, IPackageFeedWithBatchedOperations
{
    const int DefaultCopyBufferSize = 81920;
    private const char BucketFileSeparator = '/';
    
    public bool SupportsDownloadOnAgent { get; } = true;
    private const string ZipExtension = ".zip";
    
    /// <summary>
    /// Order matters: TryFindFile probes these suffixes in sequence and stops at the first one that
    /// matches exactly one object. The "." entry matches any extension, so it succeeds whenever
    /// exactly one object shares the "&lt;prefix&gt;.&lt;version&gt;." stem.
    /// </summary>
    private static readonly string[] KnownFileExtensions =
    [
        ".", // Unknown, unsupported
        ZipExtension,
        ".tar.gz",
        ".tar.bz2",
        ".tgz",
        ".tar.bz",
    ];

    /// <summary>
    /// Splits on the first separator only, e.g. "mybucket/nuget/Acme.Web" gives ("mybucket",
    /// "nuget/Acme.Web") and "mybucket" gives ("mybucket", "").
    /// </summary>
    private static (string BucketName, string PackageId) GetBucketAndKey(string searchTerm)
    {
        var split = searchTerm.Split(BucketFileSeparator, 2);
        switch (split.Length)
        {
            case 0:
                return ("",
                        "");
            case 1:
                return (split[0],
                        "");
            default:
                return (split[0],
                        split[1]
                        );
        }
    }

    /// <summary>
    /// Splits on the last separator, e.g. "nuget/sub/Acme.Web.1.2.0.zip" gives ("nuget/sub",
    /// "Acme.Web.1.2.0.zip"), and a name with no separator has an empty folder path.
    /// </summary>
    private static (string folderPath, string filename) GetFolderPathAndFilename(string searchTerm)
    {
        var split = searchTerm.Split(BucketFileSeparator);
        switch (split.Length)
        {
            case 0:
                return ("",
                        "");
            case 1:
                return ("",
                        split[0]);
            default:
                return (string.Join(
                                BucketFileSeparator,
                                split[..^1]),
                        split[^1]
                );
        }
    }

    public async Task<(PackageDescription[] packageDescriptions, int totalResults)> SearchPackages(string term, ILogger logger,
                                                                               CancellationToken cancellationToken,
                                                                               int skip = 0, int take = 30)
    {
        // Format is <bucket name>/<key> eg mybucket/nuget/package.nupkg 
        var searchedTerm = term.Trim();
        // A term without a bucket separator can't name a bucket and object prefix, so it yields no
        // results without calling the service.
        if (!searchedTerm.Contains(BucketFileSeparator))
        {
            return (Enumerable.Empty<PackageDescription>().ToArray(), 0);
        }
        var (bucketName, key) = GetBucketAndKey(searchedTerm);
        var result = (await GetPackages(bucketName, key, cancellationToken)).ToList();
        
        // Skip and take page over individual versions before grouping, so a page may hold fewer
        // distinct packages than take. Because versions are sorted descending first, the first
        // entry of each group is the highest version on that page. The returned total counts all
        // matching versions, not distinct packages.
        var packageResults = result
                            .OrderByDescending(p => p.Version)
                            .Skip(skip)
                            .Take(take)
                            .GroupBy(g => g.PackageId)
                            .Select(pkg =>
                            {
                                var first = pkg.First();
                                return new PackageDescription
                                       {
                                               Name = first.PackageId,
                                               PackageId = first.PackageId,
                                               LatestVersion = first.Version,
                                       };
                            })
                            .ToArray();
        return (packageResults, result.Count);
    }

    /// <summary>
    /// The prefix is a plain object name prefix, so "nuget/Acme" also lists objects for
    /// "nuget/Acme.Web"; callers needing an exact package filter on PackageId afterwards.
    /// </summary>
    private async Task<IEnumerable<PackageVersion>> GetPackages(string bucketName, string prefix, CancellationToken cancellationToken)
    {
        var packages = new List<PackageVersion>();
        var client = CreateStorageClient();
        
        try
        {
            // List objects with the specified prefix
            var listRequest = client.ListObjectsAsync(bucketName, prefix);
            await foreach (var obj in listRequest.WithCancellation(cancellationToken))
            {
                // Extract package ID and version from filename
                // Expected format: {packageId}.{version}.{extension}
                var (folderPath, filename) = GetFolderPathAndFilename(obj.Name);
                // The folder is given a trailing separator only when present, so a top-level
                // object yields "bucket/Id" rather than "bucket//Id".
                if (!folderPath.IsNullOrEmpty())
                {
                    folderPath += '/';
                }
                var parsedPackageId = PackageName.TryParseUnsafeFileName(filename);
                
                // Objects whose filenames don't parse as a package id and version are skipped
                // rather than reported.
                if (parsedPackageId != null)
                {
                    // The id rebuilt here must equal the packageId callers pass in, so the
                    // exact-match filters in ListVersions, GetLatestVersionPerVersionRule and
                    // GetNotes can find it. For example, object nuget/Acme.Web.1.2.0.zip in bucket
                    // mybucket gives mybucket/nuget/Acme.Web if the filename parses to Acme.Web
                    // and 1.2.0.
                    var package = new PackageVersion
                    {
                        PackageId = bucketName + '/' + folderPath + parsedPackageId.Value.PackageId,
                        Version = parsedPackageId.Value.Version,
                        Published = obj.Updated,
                        SizeBytes = (long?)obj.Size,
                    };
                    
                    packages.Add(package);
                }
            }
        }
        catch (Google.GoogleApiException ex)
        {
            // Listing failures are rewrapped with the bucket name for the caller.
            throw new Exception($"Unable to list packages in GCS bucket '{bucketName}': {ex.Message}", ex);
        }

        return packages;
    }

    public async Task<(PackageVersion[] packageVersions, int totalResults)> ListVersions(string packageId, ILogger logger,
                                                                         PackageVersionSearchOptions searchOptions,
                                                                         CancellationToken cancellationToken,
                                                                         int skip = 0,
                                                                         int take = 30,
                                                                         bool includeReleaseNotes = false)
    {
        // The key doubles as a listing prefix, so the exact PackageId comparison below removes
        // other packages whose names merely start with the same text.
        var (bucketName, key) = GetBucketAndKey(packageId);
        var packages =
                (await GetPackages(bucketName, key, cancellationToken))
                .Where(p => p.PackageId == packageId && searchOptions.SatisfiesVersion(p.Version))
                .ToList();

        var packageVersions = packages
                             .OrderByDescending(p => p.Version)
                             .Skip(skip)
                             .Take(take)
                             .Select(pkg => new PackageVersion
                                            {
                                                    Version = pkg.Version,
                                                    Published = pkg.Published,
                                                    SizeBytes = pkg.SizeBytes,
                                                    Title = pkg.Title,
                                                    PackageId = pkg.PackageId,
                                            })
                             .ToArray();
        
        // The total is the number of versions matching the rule before paging.
        return (packageVersions, packages.Count);
    }

    public async Task<IReadOnlyDictionary<PackageVersionSearchOptions, PackageVersion>> GetLatestVersionPerVersionRule(
            string packageId, IEnumerable<PackageVersionSearchOptions> searchOptions, CancellationToken cancellationToken)
    {
        var (bucketName, key) = GetBucketAndKey(packageId);
        // One listing serves every version rule, rather than one service call per rule.
        var packages = await GetPackages(bucketName, key, cancellationToken);
        
        var requestedPackageVersions
            = packages
             .Where(p => p.PackageId == packageId)
             .ToList();
        
        // Each rule maps to its highest satisfying version, or to null when none satisfies it.
        // Duplicate rules make ToDictionary throw.
        return searchOptions.ToDictionary(
                searchOption => searchOption,
                searchOption => requestedPackageVersions
                               .Where(pv => searchOption.SatisfiesVersion(pv.Version))
                               .MaxBy(pv => pv.Version));
    }

    public async Task<PackageNotes?> GetNotes(string packageId, IVersion version, ILogger logger, CancellationToken cancellationToken)
    {
        var (bucketName, key) = GetBucketAndKey(packageId);
        var packages = await GetPackages(bucketName, key, cancellationToken);
        
        // Versions are compared with Equals, so only an exact version match returns notes;
        // otherwise the result is null.
        var packageVersion = packages.FirstOrDefault(p => p.PackageId == packageId && Equals(p.Version, version));
        
        if (packageVersion == null)
            return null;
        
        return new PackageNotes
               {
                       Description = packageVersion.Title,
                       Published = packageVersion.Published,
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

    public async Task<Dictionary<string, Octopus.Variables.PropertyValue>> AdditionalVariables(
            string packageId, IVersion version, ITaskLog taskLog, CancellationToken cancellationToken)
    {
        var variables = new Dictionary<string, Octopus.Variables.PropertyValue>();
        var (bucketName, key) = GetBucketAndKey(packageId);
        
        // Both a bucket and an object key are required; otherwise no variables are contributed at
        // all.
        if (string.IsNullOrWhiteSpace(bucketName) || string.IsNullOrWhiteSpace(key))
        {
            return variables;
        }

        // BucketName and Project are added before the object lookup, so they survive even if that
        // lookup fails.
        variables.Add("BucketName", new Octopus.Variables.PropertyValue(bucketName));
        variables.Add("Project", new Octopus.Variables.PropertyValue(feed.Project ?? "default"));
        
        // Metadata failures are downgraded to a task log warning, so deployments still get the
        // basic variables.
        try 
        {
            var client = CreateStorageClient();
            var foundFile = await TryFindFile(client, bucketName, key, version, cancellationToken);
            if (foundFile != null)
            {
                // A second request fetches the object's metadata; Generation and StorageClass
                // become empty strings when absent.
                var gcsObject = await client.GetObjectAsync(bucketName, foundFile.FullFileName, cancellationToken: cancellationToken);
                variables.AddRange(new Dictionary<string, Octopus.Variables.PropertyValue>
                {
                    { "ObjectName", new Octopus.Variables.PropertyValue(foundFile.FullFileName) },
                    { "Generation", new Octopus.Variables.PropertyValue(gcsObject.Generation?.ToString() ?? "") },
                    { "StorageClass", new Octopus.Variables.PropertyValue(gcsObject.StorageClass ?? "") }
                });
            }
        }
        catch (Exception ex)
        {
            taskLog.Warn($"Unable to retrieve GCS object metadata: {ex.Message}");
        }
        
        return variables;
    }
    
    private StorageClient CreateStorageClient()
    {
        // The credential cache is not bypassed here, so this may reuse a credential created up to
        // five minutes earlier.
        var credentials = credentialsProvider.RetrieveCredentials(feed);

        return StorageClient.Create(credentials);
    }
    
    /// <summary>
    /// For example ("nuget/Acme.Web", "1.2.0", ".zip") gives "nuget/Acme.Web.1.2.0.zip".
    /// </summary>
    private static string BuildFileName(string prefix, string version, string extension)
    {
        return prefix + "." + version + extension;
    }
    
    private record GcsFoundFile(string FullFileName, string Extension);
    
    /// <summary>
    /// Suppose a folder holds both Acme.Web.1.2.0.zip and Acme.Web.1.2.0.tar.gz. The "." probe then
    /// lists two objects and fails, and the ".zip" probe finds one. The recorded extension is the
    /// text after "nuget/Acme.Web.1.2.0", which here is ".zip".
    /// </summary>
    private async Task<GcsFoundFile?> TryFindFile(StorageClient client, string bucketName, string prefix, IVersion version, CancellationToken cancellationToken)
    {
        string? foundFile = null;
        for(var i = 0; i < KnownFileExtensions.Length && foundFile == null; i++)
        {
            var fileName = BuildFileName(prefix, version.ToString(), KnownFileExtensions[i]);
            foundFile = await FindSingleFileInBucket(client, bucketName, fileName, cancellationToken);
        }
        
        // The found file is labelled with the extension that follows "<prefix>.<version>" in its
        // name, and that label is the extension the package cache receives.
        return foundFile != null
            ? new GcsFoundFile(foundFile, foundFile.Substring(BuildFileName(prefix, version.ToString(), "").Length))
            : null;
    }
    
    public async Task<StoredPackage> DownloadPackageToLocalCache(string packageId, IVersion version, ITaskLog log, CancellationToken cancellationToken)
    {
        var (bucketName, key) = GetBucketAndKey(packageId);
        // Without both parts there is no bucket to list or prefix to probe, so the request is
        // rejected before any service call.
        if (string.IsNullOrWhiteSpace(bucketName) || string.IsNullOrWhiteSpace(key))
        {
            throw new InvalidOperationException("Invalid PackageId for GCS feed. Expecting format `<bucketName>/<packageId>`");
        }
        
        var identity = new PackageIdentity(packageId, version, feed.Id);
        var client = CreateStorageClient();
        
        try
        {
            // Try different file extensions to find the package
            GcsFoundFile? foundFile = await TryFindFile(client, bucketName, key, version, cancellationToken);

            if (foundFile == null)
            {
                throw new Exception($"Unable to download package {identity} from {GetDescription()}: file not found");
            }

            // The cache receives the extension taken from the stored object's name, so the cached
            // file keeps the archive format found in the bucket.
            var package = await packageCache.CreateCachedPackageWithStream(identity, foundFile.Extension,
                    async (stream, ct) =>
                    {
                        // Get object metadata to determine size for progress reporting
                        var gcsObject = await client.GetObjectAsync(bucketName, foundFile.FullFileName, cancellationToken: ct);
                        // Size is only used for the log messages; a missing size shows as zero.
                        var length = (long)(gcsObject.Size ?? 0);
                        
                        try
                        {
                            log.Verbose($"Downloading {identity} ({length.ToFileSizeString()}) from {GetDescription()} to Package Cache");
                            await client.DownloadObjectAsync(gcsObject, stream, cancellationToken: ct);
                            log.UpdateProgress(100,$"Downloaded {identity} ({length.ToFileSizeString()})");
                        }
                        catch (Exception ex)
                        {
                            // A cancellation is rethrown as-is with its original stack trace, so
                            // callers can tell it apart from a failed download; other errors are
                            // rewrapped with the package identity.
                            var innerException = ex.UnpackFromContainers();
                            if (innerException is OperationCanceledException)
                            {
                                ExceptionDispatchInfo.Capture(innerException).Throw();
                            }

                            throw new Exception($"Unable to download package {identity} from {GetDescription()}: {innerException.Message}", innerException);
                        }
                    }, cancellationToken);
            
            log.Verbose($"Downloaded {package} with computed SHA1 {package.Hash}.");
            return package;
        }
        catch (Google.GoogleApiException ex)
        {
            throw new Exception($"Unable to download package {identity} from {GetDescription()}: {ex.Message}", ex);
        }
    }
    
    /// <summary>
    /// The result is a name only when exactly one object matches the prefix. Listing stops after a
    /// second object, so a prefix shared by many objects costs no more than two results.
    /// </summary>
    private static async Task<string?> FindSingleFileInBucket(StorageClient client, string bucketName, string prefix, CancellationToken cancellationToken)
    {
        var listRequest = client.ListObjectsAsync(bucketName, prefix);
        var objectsList = new List<string>();
        await foreach (var obj in listRequest.WithCancellation(cancellationToken))
        {
            objectsList.Add(obj.Name);
            if (objectsList.Count > 1)
                break;
        }

        return objectsList.Count == 1 ? objectsList[0] : null;
    }
    
    public async Task<StoredPackage?> GetLocallyCachedPackageOrDefault(string packageId, IVersion version, string expectedPackageHash, CancellationToken cancellationToken)
    {
        // Keeps the async signature while the cache lookup itself is synchronous.
        await Task.CompletedTask;
        // The cache lookup is keyed by package id, version and this feed's id, and checked against
        // the expected hash.
        return packageCache.GetPackage(new PackageIdentity(packageId, version, feed.Id), ".*", expectedPackageHash);
    }
}
