/*
 * Gets a package into the feed's local package cache, returning the cached copy when the policy
 * allows and otherwise downloading it with retries. The cache is consulted only under
 * PackageCachePolicy.UseCache; after that the download loops up to the feed's configured attempt
 * count, waiting longer after each failure and checking cancellation before and after each
 * attempt. A ControlledFailureException passes straight through, while other exceptions are
 * recorded and retried. If nothing was downloaded, or the feed returned a different version than
 * requested, a ControlledFailureException with a user-facing message is thrown.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Extensions;
using Octopus.Diagnostics;
using Octopus.Shared;
using Octopus.Shared.Util;
using Links = Octopus.Shared.Links;
using Serilog;

namespace Octopus.Core.Packages
{
    public class PackageFeedPackageDownloader : IPackageFeedPackageDownloader
    {
        /// <summary>
        /// Records the last download exception with structured properties, separately from the
        /// per-task log passed into the method.
        /// </summary>
        readonly ILogger logger;
        public PackageFeedPackageDownloader(ILogger logger)
        {
            this.logger = logger;
        }

        public async Task<StoredPackage> DownloadPackageFromCachedFeed(PackageIdentity identifier, IPackageFeedWithLocalCache cachedPackagedFeed, PackageCachePolicy packageCachePolicy, CalvaDor.Extensibility.HostServices.Diagnostics.ITaskLog log,
                                                                       CancellationToken cancellationToken)
        {
            // Any other policy skips this lookup and always downloads, even if the package is
            // already cached.
            if (packageCachePolicy == PackageCachePolicy.UseCache)
            {
                log.Verbose($"Checking package cache for package {identifier}");
                // A null expected hash means the cached copy is matched on ID and version alone.
                var package = await cachedPackagedFeed.GetLocallyCachedPackageOrDefault(identifier.Id, identifier.Version, expectedPackageHash: null, cancellationToken: cancellationToken);
                if (package != null)
                {
                    log.Info($"Package {identifier} was found in cache. No need to download from feed.");
                    log.Verbose("Using file: " + package.FullPath);
                    return package;
                }
            }

            cancellationToken.ThrowIfCancellationRequested();
            log.Info($"Downloading {identifier} to package cache...");
            log.Verbose($"Downloading {identifier} from {cachedPackagedFeed.GetDescription()} using cache policy {packageCachePolicy}...");

            StoredPackage downloaded = null;
            // A feed whose configuration does not implement IFeedWithDownloadRetries gets one
            // attempt and no backoff.
            var feedConfiguration = cachedPackagedFeed.GetConfiguration() as IFeedWithDownloadRetries;
            // If DownloadAttempts is zero or less the loop never runs, so downloaded and
            // lastDownloadException both stay null and the failure message is thrown without an
            // appended reason.
            var downloadAttempts = feedConfiguration?.DownloadAttempts ?? 1;
            var downloadRetryBackoffSeconds = feedConfiguration?.DownloadRetryBackoffSeconds ?? 0;
            var stopwatch = Stopwatch.GetTimestamp();
            Exception lastDownloadException = null;

            for (var attempt = 1; attempt <= downloadAttempts; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                try
                {
                    log.Verbose($"Downloading package (attempt {attempt} of {downloadAttempts})");
                    downloaded = await cachedPackagedFeed.DownloadPackageToLocalCache(identifier.Id, identifier.Version, log, cancellationToken);
                    break;
                }
                catch (ControlledFailureException)
                {
                    //We don't want to treat a ControlledFailureException as a download exception
                    //and do a retry, we should just let it pass through so that it fails immediately.
                    throw;
                }
                catch (Exception ex)
                {
                    log.Verbose($"Attempt {attempt} of {downloadAttempts}: {ex.UnpackFromContainers().Message}");
                    lastDownloadException = ex;
                    cancellationToken.ThrowIfCancellationRequested();
                    if (attempt < downloadAttempts)
                    {
                        // The wait grows linearly: with a 10 second backoff it waits 10s after
                        // attempt 1 and 20s after attempt 2, and never after the last attempt.
                        var waitFor = TimeSpan.FromSeconds(attempt * downloadRetryBackoffSeconds);
                        log.Verbose($"Going to wait {waitFor.TotalSeconds}s before attempting the download from the external feed again.");
                        // Waiting on the token's handle returns early if cancellation is
                        // signalled; the cancellation is then thrown at the next loop check or
                        // after the loop.
                        cancellationToken.WaitHandle.WaitOne(waitFor);
                    }
                }
            }

            // Catches cancellation signalled during the final attempt, before success or failure
            // is reported.
            cancellationToken.ThrowIfCancellationRequested();

            if (downloaded == null)
            {
                var error = $"The package {identifier} could not be downloaded to the package cache " +
                            $"from {cachedPackagedFeed.GetDescription()} after making {downloadAttempts} attempts over a " +
                            $"total of {Math.Floor(Stopwatch.GetElapsedTime(stopwatch).TotalSeconds)}s. Make sure the package is pushed to " +
                            $"the feed and try the deployment again. " +
                            $"For a detailed troubleshooting guide go to {Links.OctoLink.Create("TroubleshootMissingPackages")}";
                if (lastDownloadException != null)
                {
                    // Only the last attempt's message is appended; earlier failures were logged
                    // verbosely only.
                    error = error + Environment.NewLine + lastDownloadException.Message;
                    logger.Information(lastDownloadException, "Failure trying to warm package cache for: {PackageId}, {Version}", identifier.Id, identifier.Version);
                }

                throw new ControlledFailureException(error);
            }

            log.Info($"Downloaded {identifier} ({downloaded.Size.ToFileSizeString()}) with SHA1 {downloaded.Hash}.");

            // The version check happens after the package is already in the cache, so a mismatched
            // package still sits there when this throws.
            if (!identifier.Version.Equals(downloaded.Version))
            {
                throw new ControlledFailureException($"The package version '{downloaded.Version}' for " +
                                                     $"'{downloaded.PackageId}' returned from the package repository doesn't match the " +
                                                     $"requested package version '{identifier.Version}'. For a detailed troubleshooting " +
                                                     $"guide go to {Links.OctoLink.Create("TroubleshootMissingPackages")}");
            }

            return downloaded;
        }
    }
}
