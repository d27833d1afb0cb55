/*
 * Finds a delta base by walking the packages the target reported and asking the server's local
 * cache for each one by id, version and hash. It stops at the first package cached locally and
 * returns that local package with its remote counterpart.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Orchestration.Targets.Scripting;
using Octopus.Core.Packages;
using Octopus.Diagnostics;
using CalvaDor.Extensibility.HostServices.Diagnostics;

namespace CalvaDor.Orchestration.Targets.Common;

public class PackageAcquisitionGetLocalAndRemotePackagesForDelta : IPackageAcquisitionGetLocalAndRemotePackagesForDelta
{
    public async Task<(StoredPackage?, FoundPackage?)> Execute(IPackageFeedWithLocalCache packageFeed,
        IEnumerable<FoundPackage> existingRemotePackages,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        StoredPackage? localPackageForDelta = null;
        FoundPackage? remotePackageForDelta = null;
        foreach (var existingRemotePackage in existingRemotePackages)
        {
            localPackageForDelta = await packageFeed.GetLocallyCachedPackageOrDefault(
                existingRemotePackage.PackageId,
                existingRemotePackage.Version,
                existingRemotePackage.Hash,
                cancellationToken);

            if (localPackageForDelta != null)
            {
                remotePackageForDelta = existingRemotePackage;
                taskLog.Info($"Found matching version {localPackageForDelta.Version}: {localPackageForDelta.FullPath}");

                break;
            }
        }

        // Both items are null together when the list is empty or nothing matched, because each
        // miss resets the local value to null and the remote value is set only on a hit.
        return (localPackageForDelta, remotePackageForDelta);
    }
}
