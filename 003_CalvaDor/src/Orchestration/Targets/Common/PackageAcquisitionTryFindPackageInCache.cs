/*
 * Asks the target for an exact match on the package's id, version and hash. On a hit it returns a
 * staged package pointing at the copy already on the target, so no upload is needed; on a miss it
 * returns null.
 */
using Octopus.Core.Packages;
using CalvaDor.ExecutionsV2.Model.Planning;
using StagedPackage = CalvaDor.ExecutionsV2.Model.Planning.StagedPackage;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Shared.Util;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;
using StoredPackage = Octopus.Core.Packages.StoredPackage;


namespace CalvaDor.Orchestration.Targets.Common
{
    public class PackageAcquisitionTryFindPackageInCache : IPackageAcquisitionTryFindPackageInCache
    {
        public async Task<IVersionedPackage?> Execute(StoredPackage packageToPush, IPackageAcquisitionService execs, ITaskLog taskLog, CancellationToken cancellationToken)
        {
            var response = await execs.FindPackage(packageToPush.PackageId, packageToPush.Version, packageToPush.Hash, PackageSearchOptions.ExactMatch, taskLog, cancellationToken);
            if (response.CalamariFoundPackage)
            {
                // When CalamariFoundPackage is true, FoundPackages is expected to hold at least
                // one entry. The first entry is used, and its own id, version and remote path
                // build the result.
                var remoteMachinePackage = response.FoundPackages[0];
                taskLog.Info($"Package {packageToPush.PackageId} version {packageToPush.Version} found in cache. " +
                    $"No need to upload this {packageToPush.Size.ToFileSizeString()} package. Using {remoteMachinePackage.RemotePath}");
                return new StagedPackage(remoteMachinePackage.PackageId, remoteMachinePackage.Version, remoteMachinePackage.RemotePath);
            }
            return null;
        }
    }
}
