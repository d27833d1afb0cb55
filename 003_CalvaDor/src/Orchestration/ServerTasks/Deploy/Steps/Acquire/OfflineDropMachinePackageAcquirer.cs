/*
 * Copies a deployment package into an offline drop target's execution folder and returns a staged
 * package record whose path is relative to that folder. Acquire first rejects any machine without
 * an offline drop endpoint and opens a task log block. A feature toggle then picks one of two
 * batch factories: when it is on, the local StagePackage does the work; when it is off, the batch
 * from the other factory stages the package itself. StagePackage downloads the package, then,
 * under a cluster-wide mutex keyed on the destination file, it either reuses an existing file or
 * writes a temporary copy and swaps it into place.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.ExecutionsV2.Machines;
using Octopus.Core.ExecutionsV2.Machines.Endpoints;
using Octopus.Core.Features.ServerTasks.ExecutionsV2Compatibility;
using Octopus.Core.Packages;
using Octopus.Core.Threading;
using CalvaDor.ExecutionsV2.Model.Planning;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using CalvaDor.Orchestration.Targets.OfflineDrop;
using Octopus.Shared.Util;
using StagedPackage = Octopus.Core.Packages.StagedPackage;

namespace CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;

public class OfflineDropMachinePackageAcquirer : IOfflineDropMachinePackageAcquirer
{
    private readonly OfflineDropTargetFactory offlineDropTargetFactory;
    private readonly FROZEN_OfflineDropTargetFactory FROZEN_offlineDropTargetFactory;
    private readonly ITaskLogFactory taskLogFactory;
    private readonly IOctopusFileSystem fileSystem;
    private readonly IThrottledClusterWideMutex throttledClusterWideMutex;
    private readonly UseCommonOfflineDropFeatureToggle useCommonOfflineDropFeatureToggle;

    public OfflineDropMachinePackageAcquirer(OfflineDropTargetFactory offlineDropTargetFactory,
        FROZEN_OfflineDropTargetFactory FROZEN_offlineDropTargetFactory,
        ITaskLogFactory taskLogFactory,
        IOctopusFileSystem fileSystem,
        IThrottledClusterWideMutex throttledClusterWideMutex,
        UseCommonOfflineDropFeatureToggle useCommonOfflineDropFeatureToggle)
    {
        this.offlineDropTargetFactory = offlineDropTargetFactory;
        this.FROZEN_offlineDropTargetFactory = FROZEN_offlineDropTargetFactory;
        this.taskLogFactory = taskLogFactory;
        this.fileSystem = fileSystem;
        this.throttledClusterWideMutex = throttledClusterWideMutex;
        this.useCommonOfflineDropFeatureToggle = useCommonOfflineDropFeatureToggle;
    }

    public async Task<StagedPackage?> Acquire(ExecutionsMachine machine,
        ITaskLog deploymentTargetTaskLog,
        DependencyIdentity dependencyIdentity,
        IDeploymentPackageDownloader deploymentPackageDownloader,
        PackageAcquisitionContext packageAcquisitionContext,
        CancellationToken cancellationToken)
    {
        var endpoint = machine.Endpoint;
        // Staging needs the offline drop endpoint to build a batch, so any other endpoint kind
        // stops here with an exception.
        if (endpoint is not ExecutionsOfflineDropEndpoint offlineDropEndpoint)
            throw new NotSupportedException("This should not happen! The machine endpoint must be an OfflineDropEndpoint.");

        // The child block groups the upload messages under the target's log, and the finally block
        // finishes it whether staging returns or throws.
        var childBlock = taskLogFactory.CreateBlock(deploymentTargetTaskLog, "Upload package {0} {1}", dependencyIdentity.Id, dependencyIdentity.Version);
        try
        {
            // The toggle is read on every call, so flipping it changes the staging path for the
            // next package without recreating this class.
            if (await useCommonOfflineDropFeatureToggle.IsEnabled(cancellationToken))
            {
                var offlineDropBatch = offlineDropTargetFactory.CreateBatch(machine.Id, offlineDropEndpoint);
                return await StagePackage(offlineDropBatch, dependencyIdentity, deploymentPackageDownloader, packageAcquisitionContext, childBlock, cancellationToken);
            }
            else
            {
                var offlineDrop = FROZEN_offlineDropTargetFactory.CreateBatch(machine.Id, offlineDropEndpoint);
                return await offlineDrop.StagePackage(dependencyIdentity, deploymentPackageDownloader, packageAcquisitionContext, childBlock, cancellationToken);
            }
        }
        finally
        {
            taskLogFactory.Finish(childBlock);
        }
    }

    async Task<StagedPackage?> StagePackage(OfflineDropBatch offlineDropBatch,
        DependencyIdentity dependencyIdentity,
        IDeploymentPackageDownloader deploymentPackageDownloader,
        PackageAcquisitionContext packageAcquisitionContext,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        var offlineDropExecutionDirectory = offlineDropBatch.ExecutionDirectory(packageAcquisitionContext.TenantName, packageAcquisitionContext.EnvironmentName,
            packageAcquisitionContext.ProjectName, packageAcquisitionContext.SnapshotIdentifier);
        // Stops before any download if the execution directory result carries an error.
        offlineDropExecutionDirectory.ThrowIfHasErrorBecauseThisCodeIsNonResilient();

        // The download happens before the mutex is taken, so concurrent tasks may each download
        // the same package even though only one writes to the destination at a time.
        var package = await deploymentPackageDownloader.DownloadDependency(taskLog, dependencyIdentity, cancellationToken);
        var packageFilename = PackageName.ToCachedFileName(package.PackageId, package.Version, package.FileExtension);
        var relativePackageDirectory = "Packages";
        // This relative path (the "Packages" folder joined with the cached file name) is what the
        // returned StagedPackage carries, both when the file was already there and after a fresh
        // copy.
        var packageRelativePath = Path.Combine(relativePackageDirectory, packageFilename);
        var destinationDirectory = Path.Combine(offlineDropExecutionDirectory.Value, relativePackageDirectory);
        fileSystem.EnsureDirectoryExists(destinationDirectory);
        var destinationFile = Path.Combine(destinationDirectory, packageFilename);
        // The mutex name is derived from the full destination path, so two tasks staging the same
        // package into the same drop folder run one after the other, and the waiting task's log
        // gets the message given here.
        using (await throttledClusterWideMutex.AcquireAsync(offlineDropBatch.MutexName(destinationFile),
                   $"Another task is currently uploading the same package to the same location: '{destinationFile}'",
                   cancellationToken,
                   taskLog))
        {
            // A file that already exists under the final name is treated as staged; its content is
            // not compared with the package hash.
            if (fileSystem.FileExists(destinationFile))
            {
                taskLog.InfoFormat("Package exists at '{0}'", destinationFile);
                return new StagedPackage(dependencyIdentity.Id, dependencyIdentity.Version, packageRelativePath);
            }

            taskLog.InfoFormat("Staging package '{0}'", destinationFile);
            taskLog.VerboseFormat("SHA1 hash of package is {0}", package.Hash);

            // Copying to a name with a trailing "~" means the final name only appears once the
            // copy has completed, so a cancelled or failed copy never leaves a partial file where
            // the existence check above looks.
            var tempDestinationFile = destinationFile + "~";
            await using (var packageStream = package.Open(fileSystem))
            await using (var destinationStream = fileSystem.OpenFile(tempDestinationFile, FileMode.Create, FileAccess.Write, FileShare.Read))
            {
                await packageStream.CopyToAsync(destinationStream, cancellationToken);
                await destinationStream.FlushAsync(cancellationToken);
            }

            // This runs while the mutex is still held, so no other task can pass the existence
            // check between the copy finishing and the file reaching its final name.
            fileSystem.OverwriteAndDelete(destinationFile, tempDestinationFile);
        }

        return new StagedPackage(dependencyIdentity.Id, dependencyIdentity.Version, packageRelativePath);
    }
}
