/*
 * Searches the target for packages similar to the one being pushed. If any exist, it hands them,
 * along with a cache-backed feed for the package identity, to the delta push step. Otherwise it
 * logs why a delta is impossible and returns null so the caller falls back to a full upload.
 */
using Octopus.Core.Packages;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;
using CalvaDor.Extensibility.HostServices.Diagnostics;


namespace CalvaDor.Orchestration.Targets.Common
{
    public class PackageAcquisitionPushPackageWithDeltaCompression : IPackageAcquisitionPushPackageWithDeltaCompression
    {
        readonly IPackageAcquisitionTryPushPackageAsDelta packageAcquisitionTryPushPackageAsDelta;

        public PackageAcquisitionPushPackageWithDeltaCompression(IPackageAcquisitionTryPushPackageAsDelta packageAcquisitionTryPushPackageAsDelta)
        {
            this.packageAcquisitionTryPushPackageAsDelta = packageAcquisitionTryPushPackageAsDelta;
        }

        public async Task<IVersionedPackage?> Execute(StoredPackage packageToPush,
            PackageIdentity packageIdentity,
            IDeploymentPackageDownloader deploymentPackageDownloader,
            IPackageAcquisitionService execs,
            ITaskLog taskLog,
            CancellationToken cancellationToken)
        {
            // The new package's id, version and hash are the search key. FindSimilarPackages,
            // unlike the ExactMatch search used for the cache check, returns candidate basis
            // packages already on the target.
            var response = await execs.FindPackage(packageToPush.PackageId, packageToPush.Version, packageToPush.Hash, PackageSearchOptions.FindSimilarPackages, taskLog, cancellationToken);
            if (response.FoundPackages.Any())
            {
                return await packageAcquisitionTryPushPackageAsDelta.Execute(
                    deploymentPackageDownloader.GetPackageFeedWithLocalCacheFor(packageIdentity),
                    packageToPush,
                    response.FoundPackages,
                    execs,
                    taskLog,
                    cancellationToken);
            }

            taskLog.Info($"No earlier versions of {packageToPush.PackageId} were found on the target so we can't perform a delta upload.");
            return null;
        }
    }
}
