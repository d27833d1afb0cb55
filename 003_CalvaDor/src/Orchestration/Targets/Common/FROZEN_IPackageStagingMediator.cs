/*
 * Stages a package in one of two ways: the agent downloads it itself, or the server downloads it
 * and pushes it to the agent. Both paths return a StagedPackage.
 */
using System.Threading;
using System.Threading.Tasks;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.ExecutionsV2.Model.Planning;
using Octopus.Core.Packages;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;
using StagedPackage = CalvaDor.ExecutionsV2.Model.Planning.StagedPackage;

namespace CalvaDor.Orchestration.Targets.Common;

public interface FROZEN_IPackageStagingMediator
{
    public Task<StagedPackage> DownloadPackageOnAgent(
        PackageIdentity packageIdentity,
        IDeploymentPackageDownloader deploymentPackageDownloader,
        PackageAcquisitionExecutionHandlers execs,
        ITaskLog taskLog,
        CancellationToken cancellationToken);

    /// <summary>
    /// The push path also takes delta compression and package cache options. It takes two task
    /// logs, stepTaskLog for the step and deploymentTargetTaskLog for the deployment target.
    /// </summary>
    public Task<StagedPackage> DownloadPackageAndPushToAgent(
        DependencyIdentity dependencyIdentity,
        IDeploymentPackageDownloader deploymentPackageDownloader,
        DeltaCompressionOptions deltaCompressionOptions,
        PackageCacheOptions packageCacheOptions,
        PackageAcquisitionExecutionHandlers execs,
        ITaskLog stepTaskLog,
        ITaskLog deploymentTargetTaskLog,
        CancellationToken cancellationToken);
}
