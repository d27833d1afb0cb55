/*
 * Runs every four hours and evicts old packages from the shared package cache used across the
 * cluster. A cluster-wide mutex ensures only one node cleans at a time. While holding the lock it
 * cleans the main shared directory, then the legacy directory when that is configured. Both passes
 * delegate to CacheCleanupHelper with the configured inactivity days and a three-hour minimum
 * access period. Failures and cancellation are logged and then rethrown to the caller.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Configuration;
using Octopus.Core.Infrastructure.BackgroundServices;
using Octopus.Core.Packages.Extraction;
using Octopus.Core.Threading;
using Octopus.Shared.Util;
using Octopus.Time;
using Serilog;

namespace Octopus.Core.Infrastructure.GarbageCollection
{
    public class ClusterWidePackageCacheCleanupService : IPeriodicBackgroundService
    {
        private readonly IOctopusPaths octopusPaths;
        private readonly IDeploymentProcessConfiguration config;
        private readonly IOctopusFileSystem fileSystem;
        private readonly IGenericPackageExtractor genericPackageExtractor;
        private readonly IClock clock;
        private readonly IThrottledClusterWideMutex clusterWideMutex;
        private readonly ILogger logger;
        
        /// <summary>
        /// The helper receives this value for both directories, so the same threshold applies to
        /// the main and legacy caches.
        /// </summary>
        public static readonly TimeSpan MinAccessPeriodBeforePackageCacheEviction = TimeSpan.FromHours(3);

        public ClusterWidePackageCacheCleanupService(
            IOctopusPaths octopusPaths,
            IDeploymentProcessConfiguration config,
            IOctopusFileSystem fileSystem,
            IGenericPackageExtractor genericPackageExtractor,
            IClock clock,
            IThrottledClusterWideMutex clusterWideMutex,
            ILogger logger)
        {
            this.octopusPaths = octopusPaths;
            this.config = config;
            this.fileSystem = fileSystem;
            this.genericPackageExtractor = genericPackageExtractor;
            this.clock = clock;
            this.clusterWideMutex = clusterWideMutex;
            this.logger = logger;
        }

        public TimeSpan NextPollInterval => TimeSpan.FromHours(4);
        
        public async Task DoWork(CancellationToken cancellationToken)
        {
            var sharedCacheDirectory = octopusPaths.SharedPackageCacheDirectory;
            
            // Skip cleanup if shared cache directory is not configured
            if (string.IsNullOrEmpty(sharedCacheDirectory))
            {
                logger.Verbose("No shared package cache directory configured. Aborting cluster-wide package cache cleanup operation.");
                return;
            }

            try
            {
                // The mutex is keyed by a fixed name, and the message describes the wait while
                // another node holds it. Disposing the handle at the end of the using block
                // releases the lock, even if cleanup throws.
                using (await clusterWideMutex.AcquireAsync("ClusterWidePackageCacheCleanup", 
                    "Waiting for cluster-wide package cache cleanup to complete on another node", 
                    cancellationToken))
                {
                    // The inactivity threshold is logged in days, taken from the same config
                    // object that is passed to the helper.
                    logger.Information("Acquired cluster-wide lock for package cache cleanup. Removing files older than {DaysToCachePackages} days from {SharedCacheDirectory}",
                        config.DaysOfInactivityBeforeEvictionOfCachePackages, sharedCacheDirectory);
                    await PerformCleanup(sharedCacheDirectory, cancellationToken);
                    
                    // If the backwards compatibility configuration is set (SharedPackageCacheDirectoryUnderClusterSharedForBackwardsCompatibility)
                    // and the main cache directory is configured, clean up the old folder as well to reclaim any remaining disk space.
                    var backwardsCompatibilityDirectory = octopusPaths.SharedPackageCacheDirectoryUnderClusterSharedForBackwardsCompatibility;
                    // The legacy pass needs both a non-null legacy path and a configured
                    // executions cluster share. If either is missing, only the main directory is
                    // cleaned.
                    if (backwardsCompatibilityDirectory != null && octopusPaths.IsExecutionsClusterSharedConfigured)
                    {
                        logger.Information("Cleaning up legacy shared package cache directory '{LegacySharedCacheDirectory}'", backwardsCompatibilityDirectory);
                        await PerformCleanup(backwardsCompatibilityDirectory, cancellationToken);
                    }
                    
                    logger.Information("Completed cluster-wide package cache cleanup");
                }
            }
            catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
            {
                // This branch handles only cancellation that the caller requested. An
                // OperationCanceledException raised for any other reason falls through to the
                // general handler and is logged as an error.
                logger.Information("Cluster-wide package cache cleanup was cancelled");
                throw;
            }
            catch (Exception ex)
            {
                // The exception is rethrown after logging, so the background-service runner still
                // sees the failure.
                logger.Error(ex, "Error occurred during cluster-wide package cache cleanup");
                throw;
            }
        }

        private async Task PerformCleanup(string sharedCacheDirectory, CancellationToken cancellationToken)
        {
            // The main and legacy directories share this single path into the helper, differing
            // only in the directory argument.
            await CacheCleanupHelper.PerformCacheCleanup(
                sharedCacheDirectory,
                "shared package cache",
                config,
                fileSystem,
                genericPackageExtractor,
                clock,
                logger,
                MinAccessPeriodBeforePackageCacheEviction,
                cancellationToken
            );
        }
    }
}
