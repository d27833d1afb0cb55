using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Diagnostics.OpenTelemetry;
using Octopus.Shared.Util;
using Octopus.Versioning;
using Serilog;
using SharpCompress.Common;

namespace Octopus.Core.Packages
{
    /// <summary>
    /// Package cache in a shared directory that several server nodes use; last access and write
    /// times on the files act as the usage record for cleanup.
    /// </summary>
    public class ClusterWidePackageCache : IPackageCache
    {
        readonly IOctopusFileSystem fileSystem;
        readonly string sharedPackageCacheDirectory;
        readonly TimeProvider timeProvider;
        readonly ILogger logger;

        public ClusterWidePackageCache(IOctopusFileSystem fileSystem, IOctopusPaths octopusPaths, TimeProvider timeProvider, ILogger logger)
        {
            // A blank directory would make every package root resolve under the wrong path, so
            // construction fails early.
            if (string.IsNullOrWhiteSpace(octopusPaths.SharedPackageCacheDirectory))
            {
                throw new ArgumentException($"{GetType().Name} cannot function without the SharedPackageCacheDirectory configured.");
            }

            this.fileSystem = fileSystem;
            sharedPackageCacheDirectory = octopusPaths.SharedPackageCacheDirectory;
            this.timeProvider = timeProvider;
            this.logger = logger;
            
            fileSystem.EnsureDirectoryExists(sharedPackageCacheDirectory);
        }

        public async Task<StoredPackage> CreateCachedPackageWithFile(
            PackageIdentity identifier,
            string fileExtension,
            Func<string, CancellationToken, Task> createCachedPackageAction,
            CancellationToken cancellationToken)
        {
            EnsurePackageRootDirectoryExists(identifier);
            var filePath = GetFullFilePathForPackage(identifier, fileExtension);
            // Files ending in "~" are skipped by GetPackage, so a half-written download is never
            // returned to a reader.
            var tempFilePath = filePath + "~";
            try
            {
                await createCachedPackageAction(tempFilePath, cancellationToken);

                // The file only appears under its final name once it is complete.
                File.Move(tempFilePath, filePath);
            }
            catch
            {
                try
                {
                    // Both paths are deleted in case the move half-succeeded; failing cleanup is
                    // logged but the original exception is rethrown.
                    File.Delete(tempFilePath);
                    File.Delete(filePath);
                }
                catch (Exception ex)
                {
                    logger
                        .ForContext("TempFilePath", tempFilePath)
                        .ForContext("FilePath", filePath)
                        .Error(ex, "Could not cleanup partially downloaded package, this can result in corrupted packages being used in later deployments.");
                }

                throw;
            }

            return StoredPackage.Create(identifier.Id, identifier.Version, filePath, fileExtension);
        }

        public async Task<StoredPackage> CreateCachedPackageWithStream(
            PackageIdentity identifier,
            string fileExtension,
            Func<Stream, CancellationToken, Task> createCachedPackageAction,
            CancellationToken cancellationToken)
        {
            return await CreateCachedPackageWithFile(
                identifier,
                fileExtension,
                async (filePath, ct) =>
                {
                    // Opened with FileShare.Read so readers are not blocked while the file is
                    // being written; the stream is disposed before the move.
                    await using var stream = fileSystem.OpenFile(
                        filePath,
                        FileAccess.Write,
                        FileShare.Read);
                    await createCachedPackageAction(stream, ct);
                },
                cancellationToken);
        }

        /// <summary>
        /// Returns null when no matching package is found. When a hash is expected, only a package
        /// with that exact hash is returned.
        /// </summary>
        public StoredPackage GetPackage(PackageIdentity identifier, string expectedFileExtension, string expectedPackageHash)
        {
            using var _ = ActivitySources.Default.StartActivity("ClusterWidePackageCache.GetPackage");
            var searchPatterns = PackageName.ToSearchPatterns(
                identifier.Id,
                [expectedFileExtension],
                identifier.Version);
            var packageRoot = GetPackageRoot(identifier);
            fileSystem.EnsureDirectoryExists(packageRoot);
            foreach (var filePath in fileSystem.EnumerateFilesRecursively(packageRoot, searchPatterns))
            {
                // In-progress temp files share the search pattern, so they are filtered out here.
                if (IsFileStillTransferring(filePath))
                    continue;
                var package = ReadPackageFile(filePath);
                // File names are matched by pattern, so the id and version parsed from the file
                // are compared again; the id is compared case-insensitively.
                if (package == null || !string.Equals(package.PackageId, identifier.Id, StringComparison.OrdinalIgnoreCase) || !package.Version.Equals(identifier.Version))
                    continue;
                if (string.IsNullOrWhiteSpace(expectedPackageHash))
                {
                    // If a package was removed while we evaluated it continue searching
                    if (!TryUpdateAccessAndActivityTimeIfFileIsStillInCache(package.FullPath, timeProvider))
                        continue;

                    return package;
                }

                // When the server thinks it has a nuget package, and the cache says it has a package without a hash
                // we have the version number and package Id of the two of the same, but different content. 
                //
                // We should return null here, because without a hash, we don't know if the package is correct.
                if (expectedPackageHash == package.Hash && TryUpdateAccessAndActivityTimeIfFileIsStillInCache(package.FullPath, timeProvider))
                {
                    return package;
                }
            }

            return null;
        }

        string GetFullFilePathForPackage(PackageIdentity identifier, string fileExtension)
        {
            var filename = PackageName.ToCachedFileName(identifier.Id, identifier.Version, fileExtension);
            var path = Path.Combine(GetPackageRoot(identifier), filename);
            fileSystem.EnsureDirectoryExists(sharedPackageCacheDirectory);
            return path;
        }

        void EnsurePackageRootDirectoryExists(PackageIdentity identifier)
        {
            fileSystem.EnsureDirectoryExists(GetPackageRoot(identifier));
        }

        string GetPackageRoot(PackageIdentity identifier)
        {
            if (string.IsNullOrWhiteSpace(identifier.FeedId))
                throw new ArgumentException("FeedId is null or empty.", nameof(identifier.FeedId));

            // Note: we don't escape the version number in the directory, because we assume at this point that the version is valid dir name characters,
            // because the SemanticVersion/DockerVersionNumber each have their own constraint. But we lowercase the package name likely like we do in the file name
            // because for example Docker package IDs often contain slashes such as "octopussamples/managedc8s".
            // This avoids conflicting package IDs like "octopussamples/managedc8s" and "octopussamples/managedC8s" being conflicting dirs.
            var lowerCasePackageId = FileNameEscaper.Escape(identifier.Id.ToLower());
            // Only major.minor.patch is used, so prerelease and build variants share a directory;
            // the file name within it tells them apart, e.g. 6.1.1-beta and 6.1.1 both go under
            // 6.1.1.
            var version = $"{identifier.Version.Major}.{identifier.Version.Minor}.{identifier.Version.Patch}";

            // We will now have a directory structure like:
            // Root/MyNuGetFeed/nuget-gitversion/6.1.1/nuget-gitversion.6.1.1.nupkg
            return Path.Combine(sharedPackageCacheDirectory, identifier.FeedId, lowerCasePackageId, version);
        }

        /// <summary>
        /// Returns null for unreadable, missing or malformed archives so the search moves on to the
        /// next file.
        /// </summary>
        StoredPackage ReadPackageFile(string filePath)
        {
            try
            {
                var packageMetadata = PackageName.FromFile(filePath);
                return StoredPackage.Create(packageMetadata.PackageId, packageMetadata.Version, filePath, packageMetadata.Extension);
            }
            catch (FileNotFoundException)
            {
                return null;
            }
            catch (IOException)
            {
                return null;
            }
            catch (FileFormatException)
            {
                return null;
            }
            catch (ArchiveException)
            {
                return null;
            }
        }

        static bool IsFileStillTransferring(string filePath)
        {
            return filePath.EndsWith("~");
        }

        /// <summary>
        /// False only when the file is gone. Any other failure still counts as present, so a touch
        /// that fails (e.g. permissions) doesn't hide a usable package.
        /// </summary>
        public static bool TryUpdateAccessAndActivityTimeIfFileIsStillInCache(string fullPath, TimeProvider timeProvider)
        {
            try
            {
                UpdateLastAccessAndActivityTimeForCachedFileToPreventCleanup(fullPath, timeProvider);
                return true;
            }
            catch (FileNotFoundException)
            {
                return false;
            }
            catch (Exception)
            {
                // Try it anyway
                return true;
            }
        }

        /// <summary>
        /// Write time is touched too, since LastActivityTime reads it and last access time may not
        /// be updated by the filesystem.
        /// </summary>
        public static void UpdateLastAccessAndActivityTimeForCachedFileToPreventCleanup(string fullPath, TimeProvider timeProvider)
        {
            var utcNow = timeProvider.GetUtcNow().DateTime;
            File.SetLastAccessTimeUtc(fullPath, utcNow);
            File.SetLastWriteTimeUtc(fullPath, utcNow);
        }

        public static DateTime GetLastAccessTimeForCachedFile(IFileInfo fileInfo)
        {
            var lastAccessTimeUtc = fileInfo.LastAccessTimeUtc;
            var lastWriteTimeUtc = fileInfo.LastWriteTimeUtc;

            // The later of the two times is used, so a touch that only updated one of them still
            // counts.
            return lastAccessTimeUtc > lastWriteTimeUtc ? lastAccessTimeUtc : lastWriteTimeUtc;
        }

        public static DateTime LastActivityTime(IFileInfo fileInfo)
        {
            // We'll update the activity time on the file every time we access it, so the last write time on the file is the last activity time.
            return fileInfo.LastWriteTimeUtc;
        }
    }
}
