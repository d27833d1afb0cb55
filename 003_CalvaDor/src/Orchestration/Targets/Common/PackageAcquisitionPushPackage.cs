/*
 * Gets one package onto a deployment target by trying three routes in order and returning the
 * first that yields a package: an exact match already in the target's cache, then a delta built
 * against an earlier version found there, then a full upload. Each route's outcome is recorded on
 * a shared cache metric producer. The supplied log block is finished when the attempt ends,
 * whether it returned or threw.
 */
using Octopus.Core.Orchestration.Targets.Scripting;
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;
using StoredPackage = Octopus.Core.Packages.StoredPackage;


namespace CalvaDor.Orchestration.Targets.Common
{
    public class PackageAcquisitionPushPackage : IPackageAcquisitionPushPackage
    {
        readonly ITaskLogFactory taskLogFactory;
        readonly IPackageAcquisitionTryFindPackageInCache packageAcquisitionTryFindPackageInCache;
        readonly IPackageAcquisitionPushPackageWithDeltaCompression packageAcquisitionPushPackageWithDeltaCompression;
        readonly IPackageAcquisitionPushEntirePackage packageAcquisitionPushEntirePackage;
        /// <summary>
        /// Holds three counters: successful for an exact cache hit, partially successful for any
        /// non-null result from the delta route, and failed when a cache lookup was attempted but a
        /// full upload was still needed.
        /// </summary>
        readonly Core.Infrastructure.OpenTelemetry.MetricProducers.PackageCacheMetricProducer packageCacheMetricProducer;

        public PackageAcquisitionPushPackage(
            ITaskLogFactory taskLogFactory,
            IPackageAcquisitionTryFindPackageInCache packageAcquisitionTryFindPackageInCache,
            IPackageAcquisitionPushPackageWithDeltaCompression packageAcquisitionPushPackageWithDeltaCompression,
            IPackageAcquisitionPushEntirePackage packageAcquisitionPushEntirePackage,
            Core.Infrastructure.OpenTelemetry.MetricProducers.PackageCacheMetricProducer packageCacheMetricProducer)
        {
            this.packageAcquisitionTryFindPackageInCache = packageAcquisitionTryFindPackageInCache;
            this.taskLogFactory = taskLogFactory;
            this.packageAcquisitionPushPackageWithDeltaCompression = packageAcquisitionPushPackageWithDeltaCompression;
            this.packageAcquisitionPushEntirePackage = packageAcquisitionPushEntirePackage;
            this.packageCacheMetricProducer = packageCacheMetricProducer;
        }

        public async Task<IVersionedPackage> Execute(DependencyIdentity dependencyIdentity,
            IDeploymentPackageDownloader deploymentPackageDownloader,
            DeltaCompressionOptions deltaCompressionOptions,
            PackageCacheOptions packageCacheOptions,
            IPackageAcquisitionService execs,
            StoredPackage packageToPush,
            ITaskLog logBlock,
            CancellationToken cancellationToken)
        {
            // The try/finally makes this method responsible for finishing logBlock on every exit,
            // including exceptions and cancellation, so callers need not finish it themselves.
            try
            {
                //always check to see if the package exists at the given location
                var foundPackageCacheEntry = await TryFindPackageInCache(packageCacheOptions, execs, packageToPush, logBlock, cancellationToken);
                // An exact hit returns at once, so no delta or upload is attempted and only the
                // successful counter moves.
                if (foundPackageCacheEntry is not null)
                    return foundPackageCacheEntry;

                //delta compression is only used when the dependency identity is a package identity
                var deltaPackageEntry = await TryPushPackageWithDeltaCompression(dependencyIdentity,
                    packageToPush,
                    deploymentPackageDownloader,
                    deltaCompressionOptions,
                    execs,
                    logBlock,
                    cancellationToken);
                // A non-null delta result may itself be a full upload that the delta route fell
                // back to, yet it has still been counted as partially successful.
                if (deltaPackageEntry is not null)
                    return deltaPackageEntry;

                // Counted only when the cache was consulted; with caching disabled, a full upload
                // moves no counter here.
                if (packageCacheOptions == PackageCacheOptions.AttemptToRetrievePackageFromCache)
                    packageCacheMetricProducer.FailedPackageCacheRequests.Add(1);

                return await packageAcquisitionPushEntirePackage.Execute(packageToPush, execs, logBlock, cancellationToken);
            }
            finally
            {
                taskLogFactory.Finish(logBlock);
            }
        }

        async Task<IVersionedPackage?> TryFindPackageInCache(PackageCacheOptions packageCacheOptions,
            IPackageAcquisitionService execs,
            StoredPackage packageToPush,
            ITaskLog logBlock,
            CancellationToken cancellationToken)
        {
            // The cache is looked up only for AttemptToRetrievePackageFromCache, and any other
            // option value takes the skip message. A lookup that misses logs nothing here and
            // returns null.
            if (packageCacheOptions == PackageCacheOptions.AttemptToRetrievePackageFromCache)
            {
                var staged = await packageAcquisitionTryFindPackageInCache.Execute(packageToPush, execs, logBlock, cancellationToken);
                if (staged is not null)
                {
                    packageCacheMetricProducer.SuccessfulPackageCacheRequests.Add(1);
                    return staged;
                }
            }
            else
            {
                logBlock.Info("Skipping the package cache because it has been disabled, or this deployment target does not support caching");
            }

            return null;
        }

        async Task<IVersionedPackage?> TryPushPackageWithDeltaCompression(
            DependencyIdentity identity,
            StoredPackage packageToPush,
            IDeploymentPackageDownloader deploymentPackageDownloader,
            DeltaCompressionOptions deltaCompressionOptions,
            IPackageAcquisitionService execs,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            // Both a delta-enabled option and a PackageIdentity are required, because the delta
            // step needs that identity to open the matching feed with a local cache. Any other
            // combination logs why and returns null.
            if (deltaCompressionOptions == DeltaCompressionOptions.Enabled
                && identity is PackageIdentity packageIdentity)
            {
                var deltaResponse = await packageAcquisitionPushPackageWithDeltaCompression.Execute(packageToPush,
                    packageIdentity,
                    deploymentPackageDownloader,
                    execs,
                    taskLog,
                    cancellationToken);

                // A null here, for example when no earlier version exists on the target, lets the
                // caller move on to the full upload.
                if (deltaResponse is not null)
                {
                    packageCacheMetricProducer.PartiallySuccessfulPackageCacheRequests.Add(1);
                    return deltaResponse;
                }
            }
            else
            {
                taskLog.Info("Skipping delta compression because it has been disabled, the dependency source does not support it, or this deployment target does not support delta compression");
            }

            return null;
        }
    }
}
