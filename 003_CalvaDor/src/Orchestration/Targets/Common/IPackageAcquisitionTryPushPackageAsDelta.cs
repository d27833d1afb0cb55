/*
 * Tries to push a stored package as a delta, working from a feed with a local cache and the
 * packages already found on the remote machine.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Core.Orchestration.Targets.Scripting;
using Octopus.Core.Packages;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.Orchestration.Targets.Common;

public interface IPackageAcquisitionTryPushPackageAsDelta
{
    /// <summary>
    /// The return type is IVersionedPackage?, so an attempt can finish without producing a package.
    /// </summary>
    Task<IVersionedPackage?> Execute(
        IPackageFeedWithLocalCache packageFeed,
        StoredPackage packageToPush,
        IEnumerable<FoundPackage> existingRemotePackages,
        IPackageAcquisitionService execs,
        ITaskLog taskLog,
        CancellationToken cancellationToken);
}
