/*
 * Acquires a package for a deployment target in two stages: the server downloads the dependency so
 * it has a local copy, and that copy is passed to the push step along with the delta-compression,
 * cache and execution options.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Packages;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

namespace CalvaDor.Orchestration.Targets.Common;

public class DownloadPackageAndPushToAgent(
    ITaskLogFactory taskLogFactory,
    IPackageAcquisitionPushPackage packageAcquisitionPushPackage)
    : IDownloadPackageAndPushToAgent
{
    public async Task<IVersionedPackage> Execute(
        DependencyIdentity dependencyIdentity,
        IDeploymentPackageDownloader deploymentPackageDownloader,
        DeltaCompressionOptions deltaCompressionOptions,
        PackageCacheOptions packageCacheOptions,
        PackageAcquisitionExecutionHandlers execs,
        ITaskLog stepTaskLog,
        ITaskLog deploymentTargetTaskLog,
        CancellationToken cancellationToken)
    {
        // The block is opened on the target's log before the download starts and is handed to the
        // push step rather than closed here, so upload output is grouped under it; the download
        // itself logs to the step log instead.
        var taskBlock = taskLogFactory.CreateBlock(deploymentTargetTaskLog, "Upload package {0}",
            dependencyIdentity);

        // downloads the package to the server so there is a local copy available for pushing to an agent
        var packageStoredOnCalvaDor = await deploymentPackageDownloader.DownloadDependency(stepTaskLog, dependencyIdentity, cancellationToken);

        // then pushes the downloaded package to a target
        return await packageAcquisitionPushPackage.Execute(dependencyIdentity,
                deploymentPackageDownloader, deltaCompressionOptions, packageCacheOptions, execs, packageStoredOnCalvaDor,
                taskBlock, cancellationToken);
    }
}
