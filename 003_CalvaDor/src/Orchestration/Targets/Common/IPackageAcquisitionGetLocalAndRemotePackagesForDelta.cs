/*
 * Returns, for a delta transfer, a local StoredPackage from a feed with a local cache and one
 * FoundPackage chosen from the packages already on the remote machine.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Core.Orchestration.Targets.Scripting;
using Octopus.Core.Packages;

namespace CalvaDor.Orchestration.Targets.Common;

public interface IPackageAcquisitionGetLocalAndRemotePackagesForDelta
{
    Task<(StoredPackage localPackage, FoundPackage foundRemotePackage)> Execute(
        IPackageFeedWithLocalCache packageFeed,
        IEnumerable<FoundPackage> existingRemotePackages,
        ITaskLog taskLog,
        CancellationToken cancellationToken);
}
