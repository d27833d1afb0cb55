/*
 * Decides, file by file, whether a cache purge should delete a file, and keeps a running total of
 * the bytes it has already approved so that the "cache folder full" test reflects deletions still
 * to come. The purge calls ShouldBeFileDeleted on each file in turn, so every approval lowers the
 * remaining size that IsCacheFolderFull sees for the files after it.
 */
using Octopus.Core.Packages;
using Octopus.Shared.Util;
using System;
using System.Linq;

namespace Octopus.Core.Infrastructure.GarbageCollection
{
    public class CacheFilesToBeDeletedFilter
    {
        const long BytesPerGigabyte = 1073741824;

        /// <summary>
        /// Lazy, so the folder size is only measured on first use; with a zero threshold
        /// IsCacheFolderFull returns early and the size is never measured.
        /// </summary>
        readonly Lazy<long> initialSizeOfCacheFolderInBytes;
        readonly int inactivityPeriod;
        readonly int cacheDirectoryFullThresholdGigabytes;
        readonly Func<string, bool> diskHasEnoughFreeSpace;
        readonly Func<DateTime> utcNow;
        readonly string[] supportedExtensions;
        readonly TimeSpan minAccessPeriodBeforeCacheEviction;

        /// <summary>
        /// Only grows. Example: an initial size of 12 GB, a threshold of 10 GB and 2.5 GB approved
        /// leaves 9.5 GB, so from then on size alone no longer justifies deletion.
        /// </summary>
        long bytesMarkedAsToBeDeleted;

        public CacheFilesToBeDeletedFilter(
            Lazy<long> initialSizeOfCacheFolderInBytes,
            int inactivityPeriod,
            int cacheDirectoryFullThresholdGigabytes,
            Func<string, bool> diskHasEnoughFreeSpace,
            Func<DateTime> utcNow,
            string[] supportedExtensions,
            TimeSpan minAccessPeriodBeforeCacheEviction)
        {
            this.initialSizeOfCacheFolderInBytes = initialSizeOfCacheFolderInBytes;
            this.inactivityPeriod = inactivityPeriod;
            this.cacheDirectoryFullThresholdGigabytes = cacheDirectoryFullThresholdGigabytes;
            this.diskHasEnoughFreeSpace = diskHasEnoughFreeSpace;
            this.utcNow = utcNow;
            this.supportedExtensions = supportedExtensions;
            this.minAccessPeriodBeforeCacheEviction = minAccessPeriodBeforeCacheEviction;
            bytesMarkedAsToBeDeleted = 0;
        }

        public bool ShouldBeFileDeleted(IFileInfo file)
        {
            // A file must have a deletable extension and must not be too recently accessed; only
            // then does any one of inactivity, low disk space or a full folder make it deletable.
            // Short-circuiting means those two gates run first, and a file's length is counted
            // only when it is approved.
            var shouldBeFileDeleted = IsFileThatCanBeDeleted(file) && !WasFileAccessedTooRecentlyToBeDeleted(file) && (HasExceededInactivityPeriod(file) || HasLowDiskSpace(file.FullPath) || IsCacheFolderFull());

            if (shouldBeFileDeleted)
                bytesMarkedAsToBeDeleted += file.Length;

            return shouldBeFileDeleted;
        }

        public bool HasLowDiskSpace(string path)
        {
            return !diskHasEnoughFreeSpace(path);
        }

        public bool IsCacheFolderFull()
        {
            // Zero disables the size rule.
            if (cacheDirectoryFullThresholdGigabytes == 0)
                return false;

            // The cast to double avoids integer division, and the comparison is strict, so a size
            // exactly at the threshold is not full.
            return (initialSizeOfCacheFolderInBytes.Value - bytesMarkedAsToBeDeleted) / (double)BytesPerGigabyte > cacheDirectoryFullThresholdGigabytes;
        }

        bool HasExceededInactivityPeriod(IFileInfo file)
        {
            // inactivityPeriod is a number of days.
            return utcNow().Subtract(ClusterWidePackageCache.LastActivityTime(file)) > TimeSpan.FromDays(inactivityPeriod);
        }

        bool WasFileAccessedTooRecentlyToBeDeleted(IFileInfo file)
        {
            // This protection overrides every other reason to delete.
            return utcNow().Subtract(ClusterWidePackageCache.GetLastAccessTimeForCachedFile(file)) < minAccessPeriodBeforeCacheEviction;
        }

        bool IsFileThatCanBeDeleted(IFileInfo file)
        {
            // Matches the end of the full path, case-sensitively, against each supported
            // extension.
            var supportedPackagesExtensions = supportedExtensions.Any(x => file.FullPath.EndsWith(x))
            ? true : false;

            return file.Extension.EndsWith("octosig") || file.Extension.EndsWith("octodelta") || supportedPackagesExtensions;
        }
    }
}
