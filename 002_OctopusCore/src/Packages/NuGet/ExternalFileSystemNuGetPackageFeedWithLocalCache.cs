/*
 * Extends the file-system feed so that a package can be copied into a local package cache.
 * DownloadPackageToLocalCache finds the file through the inherited FindPackage, streams it into
 * the cache, then reads the cached copy back to build a StoredPackage with its hash.
 * GetLocallyCachedPackageOrDefault only queries the cache, which is keyed by id, version and the
 * feed's configuration id. Only the feed-based base constructor is used, so GetConfiguration has a
 * feed here.
 */
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Model.NuGet;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Shared.Util;
using Octopus.Versioning;

namespace Octopus.Core.Packages.NuGet
{
    public class ExternalFileSystemNuGetPackageFeedWithLocalCache : ExternalFileSystemNuGetPackageFeed, IPackageFeedWithLocalCache
    {
        readonly IPackageCache packageCache;
        /// <summary>
        /// 81920 bytes is the buffer size Stream.CopyTo uses by default.
        /// </summary>
        private const int DefaultCopyBufferSize = 81920;

        public ExternalFileSystemNuGetPackageFeedWithLocalCache(NuGetFeed feed, IOctopusFileSystem fileSystem, IPackageCache packageCache)
            : base(feed, fileSystem)
        {
            this.packageCache = packageCache;
        }

        public async Task<StoredPackage> DownloadPackageToLocalCache(string packageId, IVersion version, ITaskLog log, CancellationToken cancellationToken)
        {
            try
            {
                var packageInSourceRepository = FindPackage(packageId, version);
                if (packageInSourceRepository == null)
                {
                    // The message names the exact expected file name under the root, even though
                    // wildcard names were also searched. This exception is caught and wrapped
                    // below like any other failure.
                    throw new Exception($"The package {Path.Combine(RootPath, GetPackageFileName(packageId, version))} could not be found in {GetDescription()}.");
                }

                // The cache supplies the destination stream and the callback fills it. The source
                // is opened read-only with FileShare.Read, so other readers of the feed file are
                // not blocked while it is copied.
                var package = await packageCache.CreateCachedPackageWithStream(new PackageIdentity(packageId, version, GetConfiguration().Id), ".nupkg",
                    async (stream, ct) =>
                    {
                        using var sourceStream = File.Open(packageInSourceRepository.FilePath, FileMode.Open, FileAccess.Read, FileShare.Read);
                        log.Verbose($"Copying '{packageInSourceRepository.FilePath}' ({sourceStream.Length.ToFileSizeString()}) to Package Cache");
                        await sourceStream.CopyToAsync(stream, DefaultCopyBufferSize, ct);
                        return;
                    }, cancellationToken);

                // The cached copy is reparsed, so the returned metadata and hash describe the file
                // that now sits in the cache.
                var cachedPackage = new FileSystemNuGetPackage(package.FullPath);

                cachedPackage.LogDependenciesNotSupportedMessage(log);
                var storedPackage = cachedPackage.MapToStoredPackage();
                log.Verbose($"Copied {storedPackage} to Package Cache with SHA1 {storedPackage.Hash}.");
                return storedPackage;
            }
            catch (Exception e)
            {
                var cause = e.UnpackFromContainers();
                // Cancellation is rethrown with its original stack trace so callers see an
                // OperationCanceledException rather than a wrapped error; every other failure is
                // wrapped with the feed description.
                if (cause is OperationCanceledException)
                {
                    ExceptionDispatchInfo.Capture(cause).Throw();
                }
                
                throw new Exception($"Unable to download package {packageId} from {GetDescription()}: {cause.Message}", cause);
            }
        }

        public async Task<StoredPackage?> GetLocallyCachedPackageOrDefault(string packageId, IVersion version, string expectedPackageHash, CancellationToken cancellationToken)
        {
            await Task.CompletedTask;
            // The expected hash is passed through, and whether a stored file counts as a match is
            // decided by the cache.
            return packageCache.GetPackage(new PackageIdentity(packageId, version, GetConfiguration().Id), ".nupkg", expectedPackageHash);
        }
    }
}
