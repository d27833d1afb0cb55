/*
 * Downloads a package on the server and pushes it to the agent, returning an IVersionedPackage;
 * its parameters match the push path of FROZEN_IPackageStagingMediator.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Core.Packages;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.Orchestration.Targets.Common;

public interface IDownloadPackageAndPushToAgent
{
    /// <summary>
    /// Two task logs are passed, stepTaskLog for the step and deploymentTargetTaskLog for the
    /// target.
    /// </summary>
    Task<IVersionedPackage> Execute(DependencyIdentity dependencyIdentity,
        IDeploymentPackageDownloader deploymentPackageDownloader,
        DeltaCompressionOptions deltaCompressionOptions,
        PackageCacheOptions packageCacheOptions,
        PackageAcquisitionExecutionHandlers execs,
        ITaskLog stepTaskLog,
        ITaskLog deploymentTargetTaskLog,
        CancellationToken cancellationToken);
}
