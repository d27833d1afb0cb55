/*
 * Uploads a whole package from the server's local store to a target. It opens the local file
 * read-only, wraps it so upload progress goes to the task log, sends it under the cache file name
 * made from id, version and extension, and returns a staged package pointing at the remote path.
 * If the file cannot be opened, the error is written to the application logger with the package
 * path and then rethrown, so the caller still receives the original exception.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Octopus.Core.Packages;
using Octopus.Core.Packages.PackageConversion.Streams;
using Octopus.Diagnostics;
using CalvaDor.ExecutionsV2.Model.Planning;
using StagedPackage = CalvaDor.ExecutionsV2.Model.Planning.StagedPackage;
using CalvaDor.Orchestration.ServerTasks.Deploy.Steps.Acquire;
using CalvaDor.Extensibility.HostServices.Diagnostics;
using Octopus.Shared.Util;
using Serilog;
using StoredPackage = Octopus.Core.Packages.StoredPackage;

namespace CalvaDor.Orchestration.Targets.Common;

public class PackageAcquisitionPushEntirePackage(IOctopusFileSystem fileSystem, ILogger logger) : IPackageAcquisitionPushEntirePackage
{
    public async Task<IVersionedPackage> Execute(StoredPackage packageToPush,
        IPackageAcquisitionService execs,
        ITaskLog taskLog,
        CancellationToken cancellationToken)
    {
        taskLog.Info($"Uploading package {packageToPush.PackageId} ({packageToPush.Size.ToFileSizeString()})...");

        var destinationFileName = PackageName.ToCachedFileName(packageToPush.PackageId, packageToPush.Version, packageToPush.FileExtension);
        // await using disposes the stream when the method exits, including when the upload throws.
        await using var packageStream = OpenFileWithLogging(packageToPush);

        var dataStream = packageStream.ToDataStreamWithProgressReporting(p => taskLog.UpdateProgress(p, $"Uploading: {destinationFileName}"));
        var result = await execs.Upload(destinationFileName, dataStream, taskLog, cancellationToken);

        return new StagedPackage(
            packageToPush.PackageId,
            packageToPush.Version,
            result.FullPath,
            null,
            null);
    }

    /// <summary>
    /// The failure goes to the injected logger rather than the task log, and the bare throw keeps
    /// the original exception and stack trace.
    /// </summary>
    private Stream OpenFileWithLogging(StoredPackage packageToPush)
    {
        try
        {
            return fileSystem.OpenFile(packageToPush.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
        }
        catch (Exception ex)
        {
            logger.Error(ex, "Could not push stored package: {PackagePath}", packageToPush.FullPath);
            throw;
        }
    }
}
