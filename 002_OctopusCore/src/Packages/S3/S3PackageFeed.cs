/*
 * Exposes an S3 bucket as a package feed. Package IDs take the form bucket/key-prefix, and objects
 * whose file names parse as a package name and version become package versions. Search, version
 * listing, latest-per-rule and notes all go through GetPackages, which lists the bucket under the
 * prefix and filters in memory. Downloads find one object for a version through TryFindFile and
 * stream it into the package cache with progress reports. Each operation builds and disposes its
 * own client through GetS3ClientForBucket, using the feed's region or the bucket's looked-up
 * region, with either the feed's credentials or the machine's.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Amazon.S3.Util;
using Octopus.CoreUtilities.Extensions;
using Octopus.Shared.Util;
using Octopus.Core.Model.S3;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Variables;
using Octopus.Versioning;
using Serilog;

namespace Octopus.Core.Packages.S3
{
    public class S3PackageFeed : IPackageFeedWithLocalCache, IPackageFeed, IPackageFeedWithContributedVariables, IPackageFeedWithBatchedOperations
    {
        /// <summary>
        /// 81920 bytes matches the default buffer size of Stream.CopyToAsync.
        /// </summary>
        private const int DefaultCopyBufferSize = 81920;
        private const string DefaultRegion = "us-east-1";
        private const char BucketFileSeparator = '/';
        private const string ZipExtension = ".zip";
        private readonly S3Feed feed;
        private readonly IOctopusFileSystem fileSystem;
        private readonly IPackageCache packageCache;
        private readonly S3PackageFeedNonZipFeatureToggle nonZipFeatureToggle;

        public S3PackageFeed(
            S3Feed feed,
            IOctopusFileSystem fileSystem,
            IPackageCache packageCache,
            S3PackageFeedNonZipFeatureToggle nonZipFeatureToggle)
        {
            this.feed = feed;
            this.fileSystem = fileSystem;
            this.packageCache = packageCache;
            this.nonZipFeatureToggle = nonZipFeatureToggle;
        }

        public bool SupportsDownloadOnAgent => true;

        /// <summary>
        /// Splits on the first '/' only, and the key is later used as an S3 list prefix. For
        /// example, "my-bucket/folder/App" gives ("my-bucket", "folder/App"), and "my-bucket" alone
        /// gives ("my-bucket", "").
        /// </summary>
        private static (string BucketName, string Key) GetBucketAndKey(string searchTerm)
        {
            var split = searchTerm.Split(BucketFileSeparator, 2);
            return split.Length switch
            {
                0 => ("", ""),
                1 => (split[0], ""),
                _ => (split[0], split[1])
            };
        }
        
        /// <summary>
        /// Splits on every '/' and keeps the last segment as the file name. For example,
        /// "folder/sub/App.1.0.0.zip" gives ("folder/sub", "App.1.0.0.zip"), and a key with no '/'
        /// gives an empty folder path.
        /// </summary>
        private static (string folderPath, string filename) GetFolderPathAndFilename(string searchTerm)
        {
            var split = searchTerm.Split(BucketFileSeparator);
            return split.Length switch
            {
                0 => ("", ""),
                1 => ("", split[0]),
                _ => (string.Join(BucketFileSeparator, split[..^1]), split[^1])
            };
        }

        public async Task<(PackageDescription[] packageDescriptions, int totalResults)> SearchPackages(string term,
            ILogger logger,
            CancellationToken cancellationToken,
            int skip = 0,
            int take = 30)
        {
            var searchTerm = term.Trim();
            // A term without '/' names no bucket and prefix, so nothing is listed.
            if (!searchTerm.Contains(BucketFileSeparator))
            {
                return (Array.Empty<PackageDescription>(), 0);
            }

            var (bucketName, key) = GetBucketAndKey(searchTerm);

            var allPackages = (await GetPackages(bucketName, key, cancellationToken)).ToList();

            // Paging applies to individual versions, highest first, before grouping by ID, so a
            // page of 30 can yield fewer descriptions. Each group's first entry is its highest
            // version because GroupBy keeps source order. The returned total counts all versions
            // found.
            var packages = allPackages.OrderByDescending(p => p.Version)
                .Skip(skip)
                .Take(take)
                .GroupBy(g => g.PackageId)
                .Select(pkg => new PackageDescription()
                {
                    Name = pkg.First().PackageId,
                    PackageId = pkg.First().PackageId,
                    LatestVersion = pkg.First().Version
                })
                .ToArray();

            return (packages, allPackages.Count);
        }

        /// <summary>
        /// Builds one PackageVersion for every object under the prefix whose file name parses, and
        /// skips the rest. It returns an empty list for a missing bucket, but when the feed has no
        /// region set, a missing bucket already throws while the client is built.
        /// </summary>
        private async Task<IEnumerable<PackageVersion>> GetPackages(string bucketName,
            string prefix,
            CancellationToken cancellationToken)
        {
            var packages = new List<PackageVersion>();
            var s3Client = GetS3ClientForBucket(bucketName);
            try
            {
                if (!await AmazonS3Util.DoesS3BucketExistV2Async(s3Client, bucketName))
                {
                    return packages;
                }

                // Pages through ListObjects until the service reports no further results.
                var listRequest = new ListObjectsRequest { BucketName = bucketName, Prefix = prefix };
                ListObjectsResponse packageSettings;
                do
                {
                packageSettings = await s3Client.ListObjectsAsync(listRequest, cancellationToken);
                
                foreach (var s3Object in packageSettings.S3Objects)
                {
                    // For example, key "tools/App.1.2.0.zip" in "my-bucket" gives the ID
                    // "my-bucket/tools/App". A root-level object gives "my-bucket/App", because
                    // the separator is only re-added after a non-empty folder.
                    var (folderPath, filename)  = GetFolderPathAndFilename(s3Object.Key);
                    if(!folderPath.IsNullOrEmpty())
                    {
                        folderPath += BucketFileSeparator;
                    }

                    var parsed = PackageName.TryParseUnsafeFileName(filename);
                    if (parsed != null)
                    {
                        var (foundId, foundVersion, _) = parsed.Value;
                        var packageVersion = new PackageVersion()
                        {
                            PackageId = s3Object.BucketName + BucketFileSeparator + folderPath + foundId, 
                            Version = foundVersion,
                            Published = s3Object.LastModified,
                            SizeBytes = s3Object.Size,
                        };
                        packages.Add(packageVersion);
                    }
                }
                // ListObjects (v1) returns NextMarker only when a delimiter is set, so the last
                // key of this page serves as the marker for the next request.
                listRequest.Marker = packageSettings.NextMarker ?? packageSettings.S3Objects.LastOrDefault()?.Key;
                } while (packageSettings.IsTruncated == true);

                return packages;
            }
            finally
            {
                s3Client?.Dispose();
            }

        }

        public async Task<(PackageVersion[] packageVersions, int totalResults)> ListVersions(string packageId,
            ILogger logger,
            PackageVersionSearchOptions searchOptions,
            CancellationToken cancellationToken,
            int skip = 0,
            int take = 30,
            bool includeReleaseNotes = false)
        {

            var (bucketName, key) = GetBucketAndKey(packageId);

            // The key is only a prefix, so "my-bucket/App" also lists packages such as
            // "my-bucket/AppTools". The exact ID filter drops them before paging and counting.
            var allPackages = (await GetPackages(bucketName, key, cancellationToken))
                .Where(p => p.PackageId == packageId)
                .Where(p => searchOptions.SatisfiesVersion(p.Version))
                .ToList();

            var packages = allPackages
                .OrderByDescending(pkg => pkg.Version)
                .Skip(skip)
                .Take(take)
                .Select(pkg => new PackageVersion
                {
                    Version = pkg.Version,
                    Published = pkg.Published,
                    SizeBytes = pkg.SizeBytes,
                    Title = pkg.Title,
                    PackageId = pkg.PackageId
                })
                .ToArray();
            return (packages, allPackages.Count);
        }

        public async Task<IReadOnlyDictionary<PackageVersionSearchOptions, PackageVersion?>>
            GetLatestVersionPerVersionRule(string packageId,
                IEnumerable<PackageVersionSearchOptions> searchOptions,
                CancellationToken cancellationToken)
        {
            var (bucketName, key) = GetBucketAndKey(packageId);
            
            var allPackages = await GetPackages(bucketName, key, cancellationToken);
            
            var requestedPackageVersions = allPackages.Where(p => p.PackageId == packageId).ToList();

            // One bucket listing serves every rule. MaxBy yields null for a rule that no version
            // satisfies, and the dictionary keeps that as a null entry.
            return searchOptions.ToDictionary(
                searchOption => searchOption,
                searchOption => requestedPackageVersions
                    .Where(pv => searchOption.SatisfiesVersion(pv.Version))
                    .MaxBy(pv => pv.Version)
            )!;
        }

        public async Task<PackageNotes?> GetNotes(string packageId,
            IVersion version,
            ILogger logger,
            CancellationToken cancellationToken)
        {
            var (bucketName, key) = GetBucketAndKey(packageId);
                
            var allPackages = await GetPackages(bucketName, key, cancellationToken);
                
            // Needs both an exact ID and an equal version; returns null when no listed object
            // matches.
            var packageVersion = allPackages.FirstOrDefault(p => p.PackageId == packageId && Equals(p.Version, version));
                
            if (packageVersion == null)
            {
                return null;
            }

            return new PackageNotes
            {
                Description = packageVersion.Title,
                Published = packageVersion.Published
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
        /// The fallback lookup in TryFindFile tries these in order.
        /// </summary>
        private static readonly string[] KnownFileExtensions = [".", ".zip", ".tar.gz", ".tar.bz2", ".tar.gz", ".tgz", ".tar.bz"];

        /// <summary>
        /// For example, BuildFileName("folder/App", "1.0.0", ".zip") gives "folder/App.1.0.0.zip".
        /// </summary>
        private static string BuildFileName(string prefix, string version, string extension) => prefix + "." + version + extension;
        
        private record S3FoundFile(string FullFileName, string Extension);

        /// <summary>
        /// An ID lacking a bucket or key yields an empty dictionary; otherwise BucketName is always
        /// present. Region, Key, ARN and ObjectVersion are added only when the feed uses its own
        /// credentials and the package file is found.
        /// </summary>
        public async Task<Dictionary<string, PropertyValue>?> AdditionalVariables(string packageId,
            IVersion version,
            ITaskLog? taskLog,
            CancellationToken cancellationToken)
        {
            var variables = new Dictionary<string, PropertyValue>();

            var (bucketName, key) = GetBucketAndKey(packageId);

            if (string.IsNullOrWhiteSpace(bucketName) || string.IsNullOrWhiteSpace(key))
            {
                return variables;
            }

            variables.Add("BucketName", new PropertyValue(bucketName));

            if (!feed.UseMachineCredentials)
            {
                using var s3Client = GetS3ClientForBucket(bucketName);
                var file = await TryFindFile(s3Client, bucketName, key, version, cancellationToken);
                if (file is not null)
                {
                    // Region comes from the client's configured endpoint, which is the feed's
                    // region or the bucket's looked-up region. ObjectVersion is the VersionId from
                    // the object's metadata.
                    var objectMetaData = await s3Client.GetObjectMetadataAsync(bucketName, file.FullFileName, cancellationToken);
                    variables
                        .AddRange(new Dictionary<string, PropertyValue>
                        {
                            ["Region"] = new(s3Client.Config.RegionEndpoint.SystemName),
                            ["Key"] = new(file.FullFileName),
                            ["ARN"] = new("arn:aws:s3:::" + bucketName + "/" + file.FullFileName),
                            ["ObjectVersion"] = new(objectMetaData.VersionId),
                        });
                }
            }

            return variables;
        }

        /// <summary>
        /// Without an explicit config, the client targets us-east-1 with redirects allowed. With
        /// machine credentials it is built without credentials, so the SDK resolves them from its
        /// default chain; otherwise the feed's stored AWS credentials are used. The caller must
        /// dispose the returned client.
        /// </summary>
        public AmazonS3Client GetS3Client(AmazonS3Config? config = null)
        {
            var defaultConfig = new AmazonS3Config
            {
                AllowAutoRedirect = true,
                RegionEndpoint = RegionEndpoint.GetBySystemName(DefaultRegion),
            };

            if (feed.UseMachineCredentials)
                return new AmazonS3Client(config ?? defaultConfig);

            return new AmazonS3Client(feed.AwsCredentials, config ?? defaultConfig);
        }
        
        private async Task<S3FoundFile?> TryFindFile(AmazonS3Client client,
            string bucketName,
            string prefix,
            IVersion version,
            CancellationToken cancellationToken)
        {
            if (await nonZipFeatureToggle.IsEnabled(cancellationToken))
            {
                // Lists every key starting with prefix.version, so "folder/App.1.0.0" matches
                // "folder/App.1.0.0.zip" and "folder/App.1.0.0-beta.zip". The parse check keeps
                // only keys whose parsed version equals the requested one.
                var filePrefix = $"{prefix}.{version}";

                var files = (await FindMatchingFilesInBucket(client,
                        bucketName,
                        filePrefix,
                        cancellationToken))
                    .Where(file => PackageName.TryParseUnsafeFileName(Path.GetFileName(file))?.Version.Equals(version) == true).ToList();

                // A .zip file wins when the version exists with several extensions; otherwise the
                // first listed key is used.
                var selected = files.FirstOrDefault(file => file.EndsWith(ZipExtension)) ?? files.FirstOrDefault();

                if (PackageName.TryParseUnsafeFileName(Path.GetFileName(selected)) is not (_, _, var extension) || selected == null)
                    return null;

                // The extension parsed from the chosen file name travels with the result and
                // becomes the cached file's extension.
                return new S3FoundFile(selected, extension);
            }

            // Tries each known extension in order and stops at the first prefix that matches
            // exactly one object. Because "." comes first, "folder/App.1.0.0." matches any single
            // file for that version. Whatever key is found, the result carries .zip as its
            // extension.
            string? fileName = null;

            for (var i = 0; i < KnownFileExtensions.Length && fileName is null; i++)
            {
                var prefixedFileName = BuildFileName(prefix, version.ToString(), KnownFileExtensions[i]);

                fileName = await FindSingleFileInTheBucket(client,
                    bucketName,
                    prefixedFileName,
                    cancellationToken);
            }

            return fileName is null ? null : new S3FoundFile(fileName, ZipExtension);
        }
        
        /// <summary>
        /// Validates the bucket/key form, finds the file, then lets the package cache supply a
        /// destination stream and copies the S3 object into it. One client serves both the lookup
        /// and the download, and awaiting CreateCachedPackageWithStream keeps the callback inside
        /// the using scope that disposes it.
        /// </summary>
        public async Task<StoredPackage> DownloadPackageToLocalCache(string packageId,
            IVersion version,
            ITaskLog log,
            CancellationToken cancellationToken)
        {
            var (bucketName, key) = GetBucketAndKey(packageId);

            if (string.IsNullOrWhiteSpace(bucketName) || string.IsNullOrWhiteSpace(key))
            {
                throw new InvalidOperationException("Invalid PackageId for S3 feed. Expecting format `<bucketName>/<packageId>`");
            }

            var identity = new PackageIdentity(packageId, version, feed.Id);

            using var s3Client = GetS3ClientForBucket(bucketName);
            
            try
            {
                var foundFile = await TryFindFile(s3Client, bucketName, key, version, cancellationToken);

                if (foundFile is null)
                {
                    throw new Exception($"Unable to download package {identity} from {GetDescription()}: file not found");
                }
                
                var storedPackage = await packageCache.CreateCachedPackageWithStream(identity, foundFile.Extension, async (stream, ct) =>
                {
                    var s3Response = await s3Client.GetObjectAsync(bucketName, foundFile.FullFileName, ct);
                    try
                    {
                        var length = s3Response.Headers.ContentLength;
                        log.Verbose($"Downloading {identity} ({length.ToFileSizeString()}) from {GetDescription()} to Package Cache");
                        await using var responseStream = s3Response.ResponseStream;
                        await CopyToAsyncWithProgress(responseStream,
                            length,
                            stream,
                            progress => log.UpdateProgress(progress, $"Downloading {identity} ({length.ToFileSizeString()})"),
                            DefaultCopyBufferSize,
                            ct);
                    }
                    catch (Exception ex)
                    {
                        var unpacked = ex.UnpackFromContainers();

                        // Cancellation is rethrown with its original stack trace, so callers see
                        // it as cancellation rather than a failed download. Any other error is
                        // wrapped with the package identity and feed description.
                        if (unpacked is OperationCanceledException)
                        {
                            ExceptionDispatchInfo.Capture(unpacked)
                                .Throw();
                        }

                        throw new Exception(
                            $"Unable to download package {identity} from {GetDescription()}: {unpacked.Message}", unpacked);
                    }
                }, cancellationToken);
                
                log.Verbose($"Downloaded {storedPackage} with computed SHA1 {storedPackage.Hash}.");

                return storedPackage;
            }
            catch (AmazonS3Exception ex)
            {
                // Errors raised while locating the file reach here and are rethrown with the
                // package identity.
                throw new Exception($"Unable to download package {identity} from {GetDescription()}: {ex.Message}");
            }
        }

        /// <summary>
        /// Starts the copy, then every 200 ms reports destination.Position as a percentage of
        /// length; 40960 of 81920 bytes reports 50. Any exception from the report or the delay ends
        /// polling while the copy keeps running. Afterwards cancellation is thrown; otherwise 100
        /// is reported and the copy is awaited so its own errors surface.
        /// </summary>
        private static async Task CopyToAsyncWithProgress(Stream source, long length, Stream destination,
            Action<int> progress, int bufferSize, CancellationToken token)
        {
            var copyTask = source.CopyToAsync(destination, bufferSize, token);
            while (!copyTask.IsCompleted && !token.IsCancellationRequested)
            {
                try
                {
                    progress((int)((double)destination.Position / length * 100));
                    await Task.Delay(200, token);
                }
                catch (Exception)
                {
                    break;
                }
            }
            token.ThrowIfCancellationRequested();
            progress(100);
            await copyTask;
        }

        /// <summary>
        /// Returns a key only when the prefix matches exactly one object in the first page of
        /// results. Zero or several matches return null, which lets TryFindFile move on to the next
        /// extension.
        /// </summary>
        private static async Task<string?> FindSingleFileInTheBucket(AmazonS3Client client,
            string bucketName,
            string prefix,
            CancellationToken cancellationToken)
        {
            var listRequest = new ListObjectsRequest
                              {
                                  BucketName = bucketName,
                                  Prefix = prefix,
                              };

            var listResponse = await client.ListObjectsAsync(listRequest, cancellationToken);

            return listResponse.S3Objects.Count == 1 ? listResponse.S3Objects[0].Key : null;
        }
        
        /// <summary>
        /// Returns the keys from a single ListObjects call, so only the first page of results is
        /// considered.
        /// </summary>
        private static async Task<List<string>> FindMatchingFilesInBucket(AmazonS3Client client,
            string bucketName,
            string prefix,
            CancellationToken cancellationToken)
        {
            var listRequest = new ListObjectsRequest
                              {
                                  BucketName = bucketName,
                                  Prefix = prefix,
                              };

            var listResponse = await client.ListObjectsAsync(listRequest, cancellationToken);

            return listResponse.S3Objects.Select(obj => obj.Key).ToList();
        }

        /// <summary>
        /// Checks the local cache only, synchronously; awaiting the completed task just satisfies
        /// the async signature. It passes ".*" as the extension instead of one recorded at
        /// download.
        /// </summary>
        public async Task<StoredPackage?> GetLocallyCachedPackageOrDefault(string packageId,
            IVersion version,
            string expectedPackageHash,
            CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            return packageCache.GetPackage(new PackageIdentity(packageId, version, feed.Id), ".*", expectedPackageHash);
        }

        private AmazonS3Client GetS3ClientForBucket(string bucketName)
        {
            // A region set on the feed skips the lookup; otherwise GetBucketsRegion asks S3, which
            // blocks and throws for a missing bucket.
            var region = feed.Region ?? GetBucketsRegion(bucketName);

            var config = new AmazonS3Config
            {
                AllowAutoRedirect = true,
                RegionEndpoint = RegionEndpoint.GetBySystemName(region),
            };

            return GetS3Client(config);
        }

        /// <summary>
        /// Uses a us-east-1 client to confirm the bucket exists and read its location constraint,
        /// blocking on the async SDK calls.
        /// </summary>
        private string GetBucketsRegion(string bucketName)
        {
            using var client = GetS3Client()!;

            var doesBucketExist = AmazonS3Util.DoesS3BucketExistV2Async(client, bucketName).GetAwaiter().GetResult();

            if (!doesBucketExist)
            {
                throw new InvalidOperationException($"The S3 bucket '{bucketName}' does not exist.");
            }

            var response = client.GetBucketLocationAsync(bucketName).GetAwaiter().GetResult();

            var region = response.Location.Value;

            if (string.IsNullOrEmpty(region))
            {
                // Null means US-East-1 https://docs.aws.amazon.com/sdkfornet/v3/apidocs/items/S3/TS3BucketLocationConstraint.html
                region = DefaultRegion;
            }
            else if (region.Equals("EU", StringComparison.OrdinalIgnoreCase))
            {
                // "EU" is the legacy S3 location constraint for eu-west-1.
                region = "eu-west-1";
            }

            return region;
        }
    }
}
