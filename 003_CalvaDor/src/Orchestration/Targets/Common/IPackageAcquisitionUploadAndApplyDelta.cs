/*
 * Uploads a delta for a stored package and applies it on the remote machine, returning a
 * PackageDeltaActionResult.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Core.Packages;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.Orchestration.Targets.Common;

public interface IPackageAcquisitionUploadAndApplyDelta
{
    /// <summary>
    /// Both nearestLocalPackage and fullPathOnRemoteMachine are nullable, so a call can omit the
    /// base package and the remote path.
    /// </summary>
    Task<PackageDeltaActionResult> Execute(
        StoredPackage packageToPush,
        StoredPackage? nearestLocalPackage,
        string? fullPathOnRemoteMachine,
        IPackageAcquisitionService execs,
        ITaskLog taskLog,
        CancellationToken cancellationToken);
}
