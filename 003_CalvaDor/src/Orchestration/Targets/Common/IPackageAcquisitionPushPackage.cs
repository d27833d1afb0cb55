/*
 * Pushes a stored package to the agent, with delta compression and package cache use set by the
 * option enums passed in.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Core.Packages;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.Orchestration.Targets.Common;

public interface IPackageAcquisitionPushPackage
{
    /// <summary>
    /// Takes both DeltaCompressionOptions and PackageCacheOptions along with the stored package and
    /// its dependency identity.
    /// </summary>
    Task<IVersionedPackage> Execute(
        DependencyIdentity dependencyIdentity,
        IDeploymentPackageDownloader deploymentPackageDownloader,
        DeltaCompressionOptions deltaCompressionOptions,
        PackageCacheOptions packageCacheOptions,
        IPackageAcquisitionService execs,
        StoredPackage packageToPush,
        ITaskLog logBlock,
        CancellationToken cancellationToken);
}
