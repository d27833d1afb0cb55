using Octopus.Core.Configuration;
using Octopus.Core.Packages.Extraction;
using Octopus.Shared.Util;
using Octopus.Time;
using Serilog;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Infrastructure.GarbageCollection
{
    public static class CacheCleanupHelper
    {
        /// <summary>
        /// This is 1024^3 bytes, so sizes are reported in binary gigabytes.
        /// </summary>
        const long BytesPerGigabyte = 1073741824;

        public static async Task PerformCacheCleanup(
            string cacheDirectory,
            string cacheDisplayName,
            IDeploymentProcessConfiguration config,
            IOctopusFileSystem fileSystem,
            IGenericPackageExtractor genericPackageExtractor,
            IClock clock,
            ILogger logger,
            TimeSpan minAccessPeriodBeforeCacheEviction,
            CancellationToken cancellationToken)
        {
            logger.Information("Removing files older than {DaysToCachePackages} days from {CacheDirectory} ({CacheDisplayName})", config.DaysOfInactivityBeforeEvictionOfCachePackages, cacheDirectory, cacheDisplayName);
            fileSystem.EnsureDirectoryExists(cacheDirectory);

            // The folder size is computed only if a check needs it, because the walk can be slow
            // on large caches.
            var initialSizeOfCacheFolderInBytes = new Lazy<long>(() => CalculateSizeOfCacheFolder(cacheDirectory, cacheDisplayName, logger));

            var cacheFilesToBeDeletedFilter = new CacheFilesToBeDeletedFilter(
                initialSizeOfCacheFolderInBytes,
                config.DaysOfInactivityBeforeEvictionOfCachePackages,
                config.CacheDirectoryFullThresholdGigabytes,
                (path) => fileSystem.DiskHasEnoughFreeSpace(path, config.LowDiskSpaceThresholdGigabytes * BytesPerGigabyte),
                () => clock.GetUtcTime().DateTime,
                genericPackageExtractor.SupportedExtensions,
                minAccessPeriodBeforeCacheEviction);

            // These checks only log; the actual decision is made again for each file during the
            // purge.
            if (cacheFilesToBeDeletedFilter.HasLowDiskSpace(cacheDirectory))
            {
                logger.Information("Free disk space is below threshold of {LowDiskSpaceThresholdGigabytes} GB. Cleaning up old files from {CacheDirectory} ({CacheDisplayName})",
                    config.LowDiskSpaceThresholdGigabytes,
                    cacheDirectory,
                    cacheDisplayName);
            }

            if (cacheFilesToBeDeletedFilter.IsCacheFolderFull())
            {
                logger.Information(
                    "The size of {CacheDisplayName} folder is {SizeOfCacheFolderGigabytes:0.00} GB which is above threshold of {CacheDirectoryFullThresholdGigabytes} GB. Cleaning up old files from {CacheDirectory}",
                    cacheDisplayName,
                    initialSizeOfCacheFolderInBytes.Value / (double)BytesPerGigabyte,
                    config.CacheDirectoryFullThresholdGigabytes,
                    cacheDirectory);
            }

            await fileSystem.PurgeDirectory(
                cacheDirectory,
                cacheFilesToBeDeletedFilter.ShouldBeFileDeleted,
                target => fileSystem.EnumerateFiles(target, f => f.LastAccessTimeUtc),
                cancellationToken,
                DeletionOptions.TryThreeTimesIgnoreFailure
            );
        }

        static long CalculateSizeOfCacheFolder(string cacheDirectory, string cacheDisplayName, ILogger logger)
        {
            var start = Stopwatch.GetTimestamp();
            var sizeOfCacheFolder = CalculateSizeInBytes(new DirectoryInfo(cacheDirectory));
            logger.Verbose("It took {Elapsed} to calculate the size of {CacheDirectory} ({CacheDisplayName}) cache folder. Calculated size: {CalculatedSize:0.00} GB",
                Stopwatch.GetElapsedTime(start),
                cacheDirectory,
                cacheDisplayName,
                sizeOfCacheFolder / (double)BytesPerGigabyte);

            return sizeOfCacheFolder;
        }

        // https://stackoverflow.com/a/468131/4128505
        static long CalculateSizeInBytes(DirectoryInfo parent)
        {
            try
            {
                // The files directly in the cache folder and the files of all subdirectories are summed.
                return parent.EnumerateFiles().Sum(file => file.Length)
                       + parent.EnumerateDirectories("*", SearchOption.AllDirectories)
                             .Select(directory => directory.EnumerateFiles().Sum(file => file.Length))
                             .Sum();
            }
            catch (DirectoryNotFoundException)
            {
                // It possible that the directory that was supposed to exist, is gone. For this should be a routine event.
            }
            catch (UnauthorizedAccessException)
            {
                // It is possible that we don't have permission to check the size of the directory.
                // At this time we only use this calculation to dettermine if the cache is full or not.
                // Since we don't know if the cache is full with 100% certainty - we go and clean it up.
                // The cleanup operation typically works, since files are transfered between tentacles via TCP.
                // CalvaDor itself, is a potential edge case...
            }

            // A size of 0 means the folder never counts as full, so only age and disk space can
            // trigger deletion.
            return 0;
        }
    }
}
