/*
 * Background service that runs the shared cache cleanup in CacheCleanupHelper against the
 * configured cache directory, labelled "file cache". The host polls it at a fixed interval.
 */
using Octopus.Core.Configuration;
using Octopus.Core.Infrastructure.BackgroundServices;
using Octopus.Core.Packages.Extraction;
using Octopus.Shared.Util;
using Octopus.Time;
using Serilog;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace Octopus.Core.Infrastructure.GarbageCollection
{
    // This class exists as a replacement of SimpleCleaner because extracted tentacle uses an ITaskSource
    // based on IBackgroundService.
    public class CleanFileCacheBackgroundService : IPeriodicBackgroundService
    {
        readonly IDeploymentProcessConfiguration config;
        readonly IOctopusFileSystem fileSystem;
        readonly IGenericPackageExtractor genericPackageExtractor;
        readonly IClock clock;
        readonly ILogger logger;

        public CleanFileCacheBackgroundService(
            IDeploymentProcessConfiguration config,
            IOctopusFileSystem fileSystem,
            IGenericPackageExtractor genericPackageExtractor,
            IClock clock,
            ILogger logger
            )
        {
            this.config = config;
            this.fileSystem = fileSystem;
            this.genericPackageExtractor = genericPackageExtractor;
            this.clock = clock;
            this.logger = logger;
        }

        /// <summary>
        /// The cleanup is rescheduled four hours after each run.
        /// </summary>
        public TimeSpan NextPollInterval => TimeSpan.FromHours(4);

        public async Task DoWork(CancellationToken cancellationToken)
        {
            var cacheDirectory = config.CacheDirectory;
            // Both a null and an empty directory setting skip the run, logged only at Verbose
            // level.
            if (string.IsNullOrEmpty(cacheDirectory))
            {
                logger.Verbose("No file cache directory exists. Aborting cache cleanup operation.");
                return;
            }

            // The minimum access period comes from ClusterWidePackageCacheCleanupService, so any
            // file accessed more recently than that is kept whatever its age, the free disk space
            // or the folder size.
            await CacheCleanupHelper.PerformCacheCleanup(
                cacheDirectory,
                "file cache",
                config,
                fileSystem,
                genericPackageExtractor,
                clock,
                logger,
                ClusterWidePackageCacheCleanupService.MinAccessPeriodBeforePackageCacheEviction,
                cancellationToken);
        }
    }
}
