/*
 * Pushes a stored package to the agent with delta compression, given its package identity, the
 * downloader and the acquisition service, and returns the versioned package.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Core.Packages;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.Orchestration.Targets.Common;

public interface IPackageAcquisitionPushPackageWithDeltaCompression
{
    Task<IVersionedPackage> Execute(
        StoredPackage packageToPush, 
        PackageIdentity packageIdentity, 
        IDeploymentPackageDownloader deploymentPackageDownloader, 
        IPackageAcquisitionService execs,
        ITaskLog taskLog,
        CancellationToken cancellationToken);
}
